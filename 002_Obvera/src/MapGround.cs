using UnityEngine;

namespace Obvera
{
    /// <summary>Маркер земли карты.</summary>
    public sealed class MapGround : MonoBehaviour { }
}
