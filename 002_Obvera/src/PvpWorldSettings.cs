/*
 * Scene component that carries one PvpSettings object for PvP and arena rules, created with its
 * defaults.
 */
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
    [AddComponentMenu("Obvera/PvP/Правила PvP и арен")]
    public sealed class PvpWorldSettings : MonoBehaviour
    {
        public PvpSettings rules = new PvpSettings();
    }
}
