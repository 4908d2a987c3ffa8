/*
 * Each LateUpdate, enables the child renderers only while the global shader float _WorldNight
 * exceeds .001. The renderers are collected once in Awake, so children added later are not
 * toggled.
 */
using UnityEngine;

namespace Obvera
{
    public sealed class NightMist : MonoBehaviour
    {
        Renderer[] layers;
        void Awake() => layers = GetComponentsInChildren<Renderer>();

        void LateUpdate()
        {
            bool visible = Shader.GetGlobalFloat("_WorldNight") > .001f;
            foreach (var layer in layers) layer.enabled = visible;
        }
    }
}
