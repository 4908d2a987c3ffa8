/*
 * Loops one clip of a map decoration's Animation, hiding baked renderers in favour of the animated
 * model.
 */
using UnityEngine;

namespace Obvera
{
    [DisallowMultipleComponent][AddComponentMenu("Obvera/Анимация декора карты")]
    public sealed class WarcraftMapAnimation : MonoBehaviour
    {
        public Animation player;public string loop="Stand";
        [Range(.1f,3)]public float speed=1;[Range(0,1)]public float phase;
        [Tooltip("Original baked renderers remain in the scene to preserve authored references.")]
        public Renderer[] staticRenderers=new Renderer[0];
        private void OnEnable()
        {
            // Without the loop clip nothing changes and the static renderers stay visible.
            if(!player||player[loop]==null)return;
            foreach(var renderer in staticRenderers)if(renderer)renderer.enabled=false;
            player.enabled=true;player.playAutomatically=false;var state=player[loop];
            // phase sets where in the loop playback starts, and Sample applies that pose
            // immediately.
            state.wrapMode=WrapMode.Loop;state.speed=speed;state.normalizedTime=phase;player.Play(loop);player.Sample();
        }
    }
}
