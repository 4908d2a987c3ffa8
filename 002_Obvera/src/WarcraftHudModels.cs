/*
 * Builds an off-screen studio that renders a character portrait and a day/night clock into
 * RenderTextures for the HUD. The constructor loads both models onto a layer hidden from the world
 * camera, swaps every material for a copy of one shared HUD material, and makes one camera per
 * texture that sees only that layer. Update must be called each frame with the clock time: it
 * toggles both cameras, picks the talking or idle portrait clip, and poses the clock by sampling
 * its animation and tinting its materials from a colour table. A pipeline callback records which
 * phase the clock camera last drew, so the clock is re-rendered only when the phase changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Obvera
{
    // The portrait and the rotating clock are 3D models rendered into RenderTextures
    // that the HUD draws.
    public sealed class WarcraftHudModels : IDisposable
    {
        /// <summary>
        /// Every studio object is moved to this layer index; the world camera drops it and the two
        /// studio cameras render nothing else.
        /// </summary>
        public const int Layer = 30;
        private readonly GameObject root;
        /// <summary>
        /// Owns every material created by Model so Dispose can destroy them.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Clock materials in creation order; the index i into each colour frame follows this same
        /// order.
        /// </summary>
        private readonly List<Material> clockMaterials = new List<Material>();
        private readonly Camera portraitCamera, clockCamera;
        /// <summary>
        /// renderedPhase starts as NaN, which never equals any phase, so the first Update always
        /// enables the clock camera.
        /// </summary>
        private float clockPhase = 0f, renderedPhase = float.NaN;
        private ClockColors clockColors;
        private Animation portraitAnimation, clockAnimation;
        private AnimationClip clockOrbit;
        private Transform globe;
        private Quaternion noonRotation;
        private Material globeMaterial;
        private string talkClip = "Talk", idleClip = "Portrait";
        private float talkUntil;
        private bool disposed;
        private string portraitClip;
        public RenderTexture Portrait { get; private set; }
        public RenderTexture Clock { get; private set; }
        public WarcraftHudModels(Camera worldCamera, CharacterSkin skin = null)
        {
            // Removes the studio layer from the world camera so the models placed far off in the
            // scene never show in the game view.
            worldCamera.cullingMask &= ~(1 << Layer);
            root = new GameObject("Warcraft HUD studio");
            var portraitModel = Model(skin ? skin.portraitResource : "VillagerPortrait", new Vector3(1000f, 0f, 1000f), 1f, true);
            portraitAnimation = portraitModel.GetComponentInChildren<Animation>();
            if (portraitAnimation)
            {
                portraitAnimation.playAutomatically = false;
                portraitAnimation.Stop();
                // Every clip loops, so idle and talk keep cycling after CrossFade switches to
                // them.
                foreach (AnimationState state in portraitAnimation) state.wrapMode = WrapMode.Loop;
                idleClip = FindPortraitClip(portraitAnimation, false);
                // Without a talking clip the portrait keeps its idle clip while speaking; if no
                // clip matches at all both are null and Update leaves the animation alone.
                talkClip = FindPortraitClip(portraitAnimation, true) ?? idleClip;
            }
            var origin = portraitModel.transform.position;
            // A skin supplies its own camera position and target relative to the model; otherwise
            // fixed points pass through Convert at 0.025 scale. The texture is cleared to a
            // near-black opaque colour.
            portraitCamera = View("Portrait camera", 256, 256, origin + (skin ? skin.portraitCamera : Convert(new Vector3(46.601f,-169.364f,91.7555f), 0.025f)), origin + (skin ? skin.portraitTarget : Convert(new Vector3(4.24256f,-156.592f,81.965f), 0.025f)), Vector3.up, false, 0, new Color(.035f,.035f,.028f,1f));
            Portrait = portraitCamera.targetTexture;
            var clockModel = Model("WarcraftClock", new Vector3(1010f, 0f, 1000f), 1000f, false);
            // Per-frame tint table; Update reads it with frame indices from 0 to 240.
            var rawColours = Resources.Load<TextAsset>("HudModels/WarcraftClock/clock-colors").text;
            clockColors = JsonUtility.FromJson<ClockColors>(rawColours);
            clockAnimation = clockModel.GetComponentInChildren<Animation>();
            if (clockAnimation)
            {
                clockAnimation.playAutomatically = false;
                clockAnimation.Stop();
                clockOrbit = clockAnimation.GetClip("Stand");
                foreach (var transform in clockModel.GetComponentsInChildren<Transform>()) if(transform.name=="GeoSphere01"){globe=transform;break;}
                if (clockOrbit && globe)
                {
                    // Keeps the globe's rotation at the 30-second sample; Update samples at 30
                    // seconds when the phase is 0.25, and pins the globe back to this rotation
                    // after every sample.
                    clockOrbit.SampleAnimation(clockAnimation.gameObject, 30f);
                    noonRotation = globe.localRotation;
                }
            }
            origin = clockModel.transform.position;
            // Orthographic view with a transparent clear colour, so only the clock itself ends up
            // opaque in the texture.
            clockCamera = View("Time indicator camera", 512, 256, origin + Convert(new Vector3(.401f,.568f,1f),25f), origin + Convert(new Vector3(.401f,.568f,.4f),25f), Vector3.back, true, .8f, Color.clear);
            Clock = clockCamera.targetTexture;
            // Dispose removes this handler again.
            RenderPipelineManager.endCameraRendering += OnCameraRendered;
        }
        /// <summary>
        /// Source z becomes Unity's y, x and the source y are negated, then all are scaled:
        /// Convert((1,2,3), 2) gives (-2, 6, -4).
        /// </summary>
        private static Vector3 Convert(Vector3 v,float scale)=>new Vector3(-v.x,v.z,-v.y)*scale;
        /// <summary>
        /// An exact case-insensitive match on Talk or Portrait wins at once; otherwise the first
        /// clip whose name contains Talk exactly when talking is wanted is kept, and idle clips
        /// must also start with Portrait. With clips Portrait Alternate and Portrait Talk, idle
        /// gets Portrait Alternate and talk gets Portrait Talk; null when nothing fits.
        /// </summary>
        private static string FindPortraitClip(Animation animation, bool talking) {
            var preferred = talking ? "Talk" : "Portrait";
            string fallback = null;
            foreach (AnimationState state in animation) {
                if (state.name.Equals(preferred, StringComparison.OrdinalIgnoreCase)) return state.name;
                bool speaks = state.name.IndexOf("Talk", StringComparison.OrdinalIgnoreCase) >= 0;
                if (fallback == null && speaks == talking && (talking || state.name.StartsWith("Portrait", StringComparison.OrdinalIgnoreCase))) fallback = state.name;
            }
            return fallback;
        }
        /// <summary>
        /// Loads the prefab from HudModels/name/name under root, puts the whole hierarchy on Layer
        /// and gives every renderer slot a fresh copy of the HudModel material carrying the
        /// source's main texture. studio marks the portrait; every other model's materials join
        /// clockMaterials.
        /// </summary>
        private GameObject Model(string name,Vector3 origin,float scale,bool studio)
        {
            var asset=Resources.Load<GameObject>("HudModels/"+name+"/"+name);
            var model=UnityEngine.Object.Instantiate(asset,root.transform); model.name=name;model.transform.position=origin;model.transform.localScale=Vector3.one*scale;
            foreach(var transform in model.GetComponentsInChildren<Transform>(true))transform.gameObject.layer=Layer;
            foreach(var renderer in model.GetComponentsInChildren<Renderer>())
            {
                var source=renderer.sharedMaterials; var replacements=new Material[source.Length];
                for(int i=0;i<source.Length;i++)
                {
                    var material=new Material(Resources.Load<Material>("HudModel"));material.name=source[i].name+" HUD";
                    material.SetTexture("_BaseMap",source[i].mainTexture);material.SetFloat("_Studio",studio?1f:0f);
                    // Non-studio materials other than UITile ones become additive glowing
                    // transparents: source alpha added onto the existing colour, no depth writes,
                    // queue 3000.
                    if(!studio&&!source[i].name.Contains("UITile")){material.SetFloat("_SrcBlend",(float)BlendMode.SrcAlpha);material.SetFloat("_DstBlend",(float)BlendMode.One);material.SetFloat("_Glow",1f);material.SetFloat("_ZWrite",0f);material.renderQueue=3000;}
                    if (!studio) {
                        clockMaterials.Add(material);
                        // This material alone receives the _SkyOffset scroll in Update.
                        if (source[i].name == "HumanUITile-TimeIndicator") globeMaterial = material;
                    }
                    replacements[i]=material;materials.Add(material);
                }
                renderer.sharedMaterials=replacements;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
                // Keeps animated skinned meshes updating their pose and bounds even while
                // off-screen.
                if(renderer is SkinnedMeshRenderer skinned)skinned.updateWhenOffscreen=true;
            }
            return model;
        }
        /// <summary>
        /// Creates a 24-bit depth ARGB32 texture and a child camera aimed from position at target,
        /// seeing only Layer between 0.05 and 30 units with HDR, MSAA, post-processing and shadows
        /// off. Depth -20 makes it render before cameras with higher depth.
        /// </summary>
        private Camera View(string name,int width,int height,Vector3 position,Vector3 target,Vector3 up,bool ortho,float size,Color clear)
        {
            var texture=new RenderTexture(width,height,24,RenderTextureFormat.ARGB32){name=name,antiAliasing=1};texture.Create();
            var obj=new GameObject(name);obj.transform.SetParent(root.transform);obj.transform.SetPositionAndRotation(position,Quaternion.LookRotation(target-position,up));
            var camera=obj.AddComponent<Camera>();camera.targetTexture=texture;camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=clear;
            camera.cullingMask=1<<Layer;camera.nearClipPlane=.05f;camera.farClipPlane=30;camera.fieldOfView=45;camera.orthographic=ortho;camera.orthographicSize=size;
            camera.allowHDR=false;camera.allowMSAA=false;camera.depth=-20;
            var data=camera.GetUniversalAdditionalCameraData();data.renderPostProcessing=false;data.renderShadows=false;data.requiresColorOption=CameraOverrideOption.Off;data.requiresDepthOption=CameraOverrideOption.Off;
            return camera;
        }
        public void AcknowledgeMove()=>talkUntil=Time.unscaledTime+1.8f;
        /// <summary>
        /// Replaces the deadline rather than extending it, so a shorter call can cut a longer one;
        /// zero or negative durations are ignored.
        /// </summary>
        public void Speak(float duration) { if (duration > 0f) talkUntil = Time.unscaledTime + duration; }
        void OnCameraRendered(ScriptableRenderContext context,Camera camera){if(camera==clockCamera)renderedPhase=clockPhase;}
        public void Update(float seconds,float day,float night,bool showHud=true,bool showPortrait=true)
        {
            if(disposed||!root)return;
            bool renderPortrait = showHud && showPortrait;
            if(portraitCamera.enabled!=renderPortrait) portraitCamera.enabled=renderPortrait;
            // Days fill phase 0 to 0.5 and nights 0.5 to 1, whatever their lengths: with day 600
            // and night 300, 300 seconds gives 0.25 and 750 gives 0.5 + 0.5*150/300 = 0.75.
            clockPhase=seconds<day?.5f*seconds/day:.5f+.5f*(seconds-day)/night;
            // The clock camera runs only while the HUD shows and either the phase differs from the
            // last drawn one or the texture has lost its contents, so a steady clock costs no
            // rendering.
            bool renderClock=showHud&&(renderedPhase!=clockPhase||!Clock.IsCreated());
            if(clockCamera.enabled!=renderClock)clockCamera.enabled=renderClock;
            if (!showHud) return;
            // Unscaled time keeps talking timed even when the game's time scale changes.
            string wanted = Time.unscaledTime < talkUntil ? talkClip : idleClip;
            if (portraitAnimation && wanted != null && wanted != portraitClip) {
                portraitAnimation.CrossFade(wanted, 0.18f);
                portraitClip = wanted;
            }
            if(renderClock&&clockAnimation&&clockOrbit)
            {
                // Maps phase to a sample time of 0 to 60 seconds offset by a quarter: phase 0
                // gives 15, phase 0.25 gives 30.
                float t=Mathf.Repeat(clockPhase+.25f,1f)*60f;
                clockOrbit.SampleAnimation(clockAnimation.gameObject,t); if(globe)globe.localRotation=noonRotation;
                if(globeMaterial)globeMaterial.SetFloat("_SkyOffset",Mathf.Repeat(clockPhase-.25f,1f));
                // Tint frames run four per second with a further half-cycle offset: t 15 gives
                // (45)*4 = 180, blending frame 180 into 181. b is capped at 240, so the table
                // needs 241 frames, each with one colour per clock material.
                float frame=Mathf.Repeat(t+30f,60f)*4f;int a=Mathf.FloorToInt(frame),b=Mathf.Min(a+1,240);
                if(clockColors!=null)
                    for(int i=0;i<clockMaterials.Count;i++)clockMaterials[i].SetColor("_Tint",Color.Lerp(clockColors.frames[a].colors[i],clockColors.frames[b].colors[i],frame-a));
            }
        }
        /// <summary>
        /// Runs once; detaches the cameras from their textures before destroying the studio,
        /// materials and textures, then clears both properties.
        /// </summary>
        public void Dispose()
        {
            if(disposed)return;disposed=true;
            RenderPipelineManager.endCameraRendering-=OnCameraRendered;
            if(root){root.SetActive(false);foreach(var camera in root.GetComponentsInChildren<Camera>(true))camera.targetTexture=null;UnityEngine.Object.Destroy(root);}
            foreach(var material in materials) if(material)UnityEngine.Object.Destroy(material);
            if(Portrait){Portrait.Release();UnityEngine.Object.Destroy(Portrait);}
            if(Clock){Clock.Release();UnityEngine.Object.Destroy(Clock);}
            Portrait=Clock=null;
        }
        [Serializable] sealed class ClockColors { public ClockFrame[] frames; }
        [Serializable] sealed class ClockFrame { public Color[] colors; }
    }
}
