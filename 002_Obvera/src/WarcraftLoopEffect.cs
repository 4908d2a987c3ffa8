/*
 * Drives the first Animation found under the object, with a Time.time deadline checked in Update
 * deciding when Stand takes over.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Obvera
{
    // Plays the model's Birth animation before looping Stand; Finish plays Death
    // and destroys the game object once it has run.
    public sealed class WarcraftLoopEffect : MonoBehaviour
    {
        private Animation player;
        private float standAt;
        private bool stopped;

        private void OnEnable()
        {
            // A missing Birth clip yields length 0, so Stand starts at once.
            player=GetComponentInChildren<Animation>();stopped=false;standAt=Time.time+Play("Birth",false);
            if(standAt<=Time.time){Play("Stand",true);standAt=float.PositiveInfinity;}
        }
        /// <summary>
        /// Restarts the clip from zero and returns its length, or 0 when player or clip is missing;
        /// ClampForever holds the last frame.
        /// </summary>
        private float Play(string name,bool loop)
        {
            if(!player||player[name]==null)return 0f;var state=player[name];state.wrapMode=loop?WrapMode.Loop:WrapMode.ClampForever;state.time=0;player.Play(name);return state.length;
        }
        private void Update()
        {
            if(!stopped&&Time.time>=standAt){Play("Stand",true);standAt=float.PositiveInfinity;}
        }
        public void Finish()
        {
            // With no Death clip the delay is 0; stopped keeps Update from restarting Stand.
            if(stopped)return;stopped=true;Destroy(gameObject,Play("Death",false));
        }
    }
}
