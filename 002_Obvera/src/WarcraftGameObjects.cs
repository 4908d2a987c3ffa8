/*
 * Drives per-frame colour tints, particle emission and one-shot effect lifetimes from sampled
 * colour and emission arrays, and also draws IMGUI widgets, plays spatial weapon sounds and holds
 * placed-object map data. The material, effect and spell components share WarcraftSpellTrack: each
 * turns an age in seconds into a fractional index into the track's colours, lerps between
 * neighbouring samples and writes "_Tint" to one material slot through a MaterialPropertyBlock.
 * The mob components run in LateUpdate, after Unity has advanced the Animation, and follow
 * whichever enabled AnimationState has the highest weight. The native effect moves from Birth to
 * Stand and, on Finish, plays Death and then destroys its GameObject.
 */
using System;
using System.Linq;
using UnityEngine;
namespace Obvera;

[Serializable]
public sealed class MobMaterialPhase
{
    /// <summary>
    /// Matched exactly against AnimationState.name to pick the phase for the playing clip.
    /// </summary>
    public string clip;
    /// <summary>
    /// Looping clips wrap at this many seconds and other clips clamp to it; a zero value is raised
    /// to 0.001 before wrapping so Repeat never divides by zero.
    /// </summary>
    public float duration;
    public WarcraftSpellTrack[] tracks;
}

/// <summary>Measured MDX/MDL texture timeline; Unity Animation samples it.</summary>
public sealed class WarcraftMobMaterials : MonoBehaviour
{
    public UnityEngine.Animation player;
    public MobMaterialPhase[] phases = Array.Empty<MobMaterialPhase>();
    /// <summary>
    /// Multiplies every sampled colour, alpha included.
    /// </summary>
    public Color tint = Color.white;
    /// <summary>
    /// Created on first sample and reused for every track; each track overwrites "_Tint" before the
    /// block is set on its renderer.
    /// </summary>
    MaterialPropertyBlock block;
    void LateUpdate()
    {
        if (!player) return;
        AnimationState state = null;
        // Enumerating an Animation yields its AnimationStates; on equal weights the first one
        // found is kept.
        foreach (AnimationState candidate in player)
            if (candidate.enabled && (state == null || candidate.weight > state.weight)) state = candidate;
        // With nothing playing, the renderers keep the last tint written.
        if (state == null) return;
        SampleMaterials(state.name, state.time, state.wrapMode == WrapMode.Loop);
    }
    public void SampleMaterials(string clip, float age, bool loop)
    {
        // Without a matching phase the tints are left unchanged.
        MobMaterialPhase phase = phases.FirstOrDefault(p => p.clip == clip);
        if (phase == null) return;
        // Example with duration 2 and age 5.3: a looping clip samples at 1.3 seconds, and a
        // non-looping clip holds at 2.
        float frame = loop ? Mathf.Repeat(age, Mathf.Max(0.001f, phase.duration)) : Mathf.Clamp(age, 0, phase.duration);
        if (block == null) block = new MaterialPropertyBlock();
        foreach (WarcraftSpellTrack track in phase.tracks)
        {
            if (!track.renderer || track.colors == null || track.colors.Length == 0) continue;
            // Colours are sampled at 30 per second, so frame 0.05 gives 1.5 and a colour halfway
            // between colors[1] and colors[2]; past the end the last colour holds.
            float position = Mathf.Clamp(frame * 30, 0, track.colors.Length - 1);
            int i = (int)position;
            // Min keeps the second index in range when position sits on the last sample.
            block.SetColor("_Tint", Color.Lerp(track.colors[i], track.colors[Mathf.Min(i + 1, track.colors.Length - 1)], position - i) * tint);
            track.renderer.SetPropertyBlock(block, track.materialIndex);
        }
    }
    /// <summary>
    /// Reruns the same state selection as LateUpdate, so a sample can be taken on demand.
    /// </summary>
    public void SampleMaterials() => LateUpdate();
}

[Serializable]
public sealed class MobParticlePhase
{
    public string clip;
    // Emission state for this MDX interval.
    public float[] values;
}

[Serializable]
public sealed class MobParticleTrack
{
    public ParticleSystem particles;
    /// <summary>
    /// Peak rateOverTime; the sampled emission value is clamped to 0..1 and scales this rate.
    /// </summary>
    public float rate;
    public MobParticlePhase[] phases;
}

/// <summary>Samples root MDX KPE phase-by-phase emission.</summary>
public sealed class WarcraftMobParticles : MonoBehaviour
{
    public UnityEngine.Animation player;
    public MobParticleTrack[] tracks = Array.Empty<MobParticleTrack>();
    void LateUpdate()
    {
        if (!player) return;
        AnimationState active = null;
        foreach (AnimationState candidate in player)
            if (candidate.enabled && (active == null || candidate.weight > active.weight)) active = candidate;
        // Every track is written each frame, so without an active state or matching phase the
        // emission becomes 0 and the system stops emitting.
        foreach (MobParticleTrack track in tracks)
        {
            MobParticlePhase phase = active == null ? null : track.phases.FirstOrDefault(p => p.clip == active.name);
            float emission = 0f;
            if (phase != null && phase.values.Length != 0)
            {
                // Looping wraps at the clip's own length, not a stored duration; non-looping time
                // is not capped here, but the index clamp below holds the last value.
                float frame = active.wrapMode == WrapMode.Loop ? Mathf.Repeat(active.time, Mathf.Max(0.001f, active.length)) : Mathf.Max(0, active.time);
                // Example with 10 values and time 0.5: index 15 is clamped to 9.
                emission = phase.values[Mathf.Clamp((int)(frame * 30), 0, phase.values.Length - 1)];
            }
            // The emission module is a view onto the particle system, so assigning through this
            // local copy changes the system itself.
            var emissionModule = track.particles.emission; emissionModule.rateOverTime = track.rate * Mathf.Clamp01(emission);
        }
    }
}

// Native one-shot effects play their own clip and release after Death.
[Serializable]
public sealed class WarcraftEffectPhase
{
    /// <summary>
    /// Looked up by the names "Birth", "Stand" and "Death".
    /// </summary>
    public string clip;
    public float duration;
    public WarcraftSpellTrack[] tracks = Array.Empty<WarcraftSpellTrack>();
}

/// <summary>
/// Plays Birth first, switches to Stand once Birth's duration has passed, and on Finish plays Death
/// before destroying its GameObject.
/// </summary>
public sealed class WarcraftNativeEffect : MonoBehaviour
{
    public UnityEngine.Animation player;
    public WarcraftEffectPhase[] phases = Array.Empty<WarcraftEffectPhase>();
    WarcraftEffectPhase phase;
    MaterialPropertyBlock block;
    /// <summary>
    /// Time.time at which the current phase had age zero.
    /// </summary>
    float began;
    /// <summary>
    /// Set by Finish; it stops the Birth-to-Stand switch and makes further Finish calls do nothing.
    /// </summary>
    bool ending;
    // Every enable starts again from a clean state at the beginning of Birth.
    void OnEnable()
    {
        block = new MaterialPropertyBlock();
        ending = false;
        Seek(0f);
    }
    /// <summary>
    /// Returns the first phase with that clip name, or null.
    /// </summary>
    WarcraftEffectPhase Find(string name) { foreach (WarcraftEffectPhase candidate in phases) if (candidate.clip == name) return candidate; return null; }
    void Select(WarcraftEffectPhase next, float age)
    {
        // began is set back by age so that Time.time - began in LateUpdate carries on from the
        // requested age; a null phase leaves LateUpdate and Apply doing nothing.
        phase = next; began = Time.time - age; if (phase == null) return;
        if (player && player[phase.clip] != null)
        {
            // Stand loops and other phases hold their last pose; Sample evaluates the pose at
            // once, so the current frame already shows the requested time.
            AnimationState state = player[phase.clip]; state.wrapMode = phase.clip == "Stand" ? WrapMode.Loop : WrapMode.ClampForever; state.time = age; player.Play(phase.clip); player.Sample();
        }
        Apply(age);
    }
    // The age counts from the start of Birth; once Birth is over, Stand carries on from there.
    public void Seek(float age)
    {
        WarcraftEffectPhase birth = Find("Birth"), stand = Find("Stand");
        // Example with a 1-second Birth: age 1.4 selects Stand at 0.4 seconds. Without Stand,
        // Birth stays selected at 1.4 and holds its last colour; without Birth, Stand gets the
        // full age.
        Select(birth != null && age < birth.duration ? birth : (stand ?? birth), stand != null && birth != null && age >= birth.duration ? age - birth.duration : age);
    }
    void LateUpdate()
    {
        if (phase == null) return;
        float age = Time.time - began;
        // age is read again from the new began so Apply receives time measured from the start of
        // Stand.
        if (!ending && phase.clip == "Birth" && age >= phase.duration && Find("Stand") != null) { Select(Find("Stand"), age - phase.duration); age = Time.time - began; }
        Apply(age);
    }
    void Apply(float age)
    {
        if (phase == null) return;
        if (block == null) block = new MaterialPropertyBlock();
        // Only Stand wraps its colours; other phases hold the last sample through the index clamp.
        if (phase.clip == "Stand") age %= Mathf.Max(0.001f, phase.duration);
        foreach (WarcraftSpellTrack track in phase.tracks)
        {
            if (!track.renderer || track.colors.Length == 0) continue;
            // Example: age 0.1 gives position 3.0, which is exactly colors[3].
            float position = Mathf.Clamp(age * 30f, 0, track.colors.Length - 1); int frame = (int)position;
            block.SetColor("_Tint", Color.Lerp(track.colors[frame], track.colors[Mathf.Min(frame + 1, track.colors.Length - 1)], position - frame));
            track.renderer.SetPropertyBlock(block, track.materialIndex);
        }
    }
    public void Finish()
    {
        if (ending) return; ending = true; WarcraftEffectPhase death = Find("Death");
        // Without a Death phase the object is destroyed immediately.
        if (death == null) { Destroy(gameObject); return; }
        // Death plays from its start, and the object is removed once Death's duration has passed.
        Select(death, 0f); Destroy(gameObject, death.duration);
    }
}

[Serializable]
public sealed class WarcraftSpellTrack
{
    public Renderer renderer;
    /// <summary>
    /// Material slot on the renderer that receives the tint.
    /// </summary>
    public int materialIndex;
    /// <summary>
    /// One colour per sampled frame; the components read it at 30 per second, or at framesPerSecond
    /// for the spell animation.
    /// </summary>
    public Color[] colors;
}

/// <summary>Replays one MDX birth clip; the tint turns transparent once its duration has passed.</summary>
public sealed class WarcraftSpellAnimation : MonoBehaviour
{
    public UnityEngine.Animation player;
    public string clip = "Birth";
    /// <summary>
    /// Sets only the rate at which colours are read; it does not change Animation playback speed.
    /// </summary>
    public float framesPerSecond = 30;
    /// <summary>
    /// Seconds after which the tint alpha is forced to 0, while the animation itself holds its
    /// final pose.
    /// </summary>
    public float duration = 1;
    public WarcraftSpellTrack[] tracks = Array.Empty<WarcraftSpellTrack>();
    MaterialPropertyBlock block;
    float born;
    void OnEnable()
    {
        // Every enable restarts the clip and the colour timeline from age zero.
        born = Time.time; block = new MaterialPropertyBlock();
        if (player && player[clip] != null)
        {
            // Warcraft .mdl sequences retain their endpoint; spell effects are
            // one-shots, not normal clips cyclically restarted by Unity Animation.
            player[clip].wrapMode = WrapMode.ClampForever;
            player[clip].time = 0; player.Play(clip); player.Sample();
        }
        Apply(0f);
    }
    public void Seek(float age)
    {
        // born is set back by age so LateUpdate continues from there; negative ages count as zero
        // in later frames.
        born = Time.time - Mathf.Max(0f, age);
        if (player && player[clip] != null) { player[clip].time = age; player.Sample(); }
        Apply(age);
    }
    void LateUpdate() => Apply(Time.time - born);
    void Apply(float age)
    {
        foreach (WarcraftSpellTrack track in tracks)
        {
            if (!track.renderer || track.colors == null || track.colors.Length == 0) continue;
            float position = Mathf.Clamp(age * framesPerSecond, 0, track.colors.Length - 1);
            int i = Mathf.FloorToInt(position);
            Color color = Color.Lerp(track.colors[i], track.colors[Mathf.Min(i + 1, track.colors.Length - 1)], position - i);
            // The comparison is strict, so at exactly duration the colour is still visible.
            if (age > duration) color.a = 0;
            block.SetColor("_Tint", color);
            track.renderer.SetPropertyBlock(block, track.materialIndex);
        }
    }
}

/// <summary>Tiled Warcraft 3 frame and 256×256 cloth backdrop images.</summary>
public static class WarcraftWidgets
{
    /// <summary>
    /// Cached across calls; a texture that fails to load stays null, is tried again on each Load,
    /// and any draw that needs it is skipped.
    /// </summary>
    static Texture2D frame, background, arrow;
    static void Load()
    {
        if (!frame) frame = Resources.Load<Texture2D>("UI/Warcraft/widget-frame");
        if (!background) background = Resources.Load<Texture2D>("UI/Warcraft/widget-background");
        if (!arrow) arrow = Resources.Load<Texture2D>("UI/Warcraft/widget-arrow");
    }
    /// <summary>
    /// pixels are given in a 512×64 sheet with y running down; Unity texture coordinates start at
    /// the bottom, so v is flipped. Example: (104,0,24,64) gives u 0.203, v 0, width 0.047, height
    /// 1.
    /// </summary>
    static void Crop(Rect r, Rect pixels) { if (frame) GUI.DrawTextureWithTexCoords(r, frame, new Rect(pixels.x/512, 1 - pixels.yMax/64, pixels.width/512, pixels.height/64)); }
    public static void Panel(Rect r)
    {
        Load();
        FantasyGui.Fill(r, new Color(.018f,.022f,.029f,.98f));
        // A UV size of r.width/256 by r.height/256 maps one copy of the cloth onto each 256 screen
        // pixels, inset 8 pixels from the edge; GUI.color is restored afterwards.
        if (background) { Color old = GUI.color; GUI.color *= new Color(.32f,.34f,.39f,1); GUI.DrawTextureWithTexCoords(new Rect(r.x+8,r.y+8,r.width-16,r.height-16), background, new Rect(0,0,r.width/256,r.height/256)); GUI.color = old; }
        // The corner size is at most 22 and shrinks to 38% of the height on short panels, and edge
        // thickness keeps the ratio 8/22. Example: height 40 gives corner 15.2 and edge about 5.5.
        float corner = Mathf.Min(22, r.height*.38f), edge = corner*8/22;
        // Edges are stretched between the corners, and the corners are drawn last so they cover
        // the ends of the edges.
        Crop(new Rect(r.x,r.y+corner,edge,r.height-2*corner),new Rect(0,0,24,64)); Crop(new Rect(r.xMax-edge,r.y+corner,edge,r.height-2*corner),new Rect(104,0,24,64));
        Crop(new Rect(r.x+corner,r.y,r.width-2*corner,edge),new Rect(288,0,32,24)); Crop(new Rect(r.x+corner,r.yMax-edge,r.width-2*corner,edge),new Rect(416,40,32,24));
        Crop(new Rect(r.x,r.y,corner,corner),new Rect(256,0,64,64)); Crop(new Rect(r.xMax-corner,r.y,corner,corner),new Rect(320,0,64,64));
        Crop(new Rect(r.x,r.yMax-corner,corner,corner),new Rect(384,0,64,64)); Crop(new Rect(r.xMax-corner,r.yMax-corner,corner,corner),new Rect(448,0,64,64));
    }
    public static void Row(Rect r, bool selected, bool hover)
    {
        // Selected rows get a brighter plate than hovered ones; other rows only get a faint
        // divider along the bottom.
        if (selected || hover)
        {
            Color plate = selected ? new Color(.04f,.23f,.64f,.94f) : new Color(.08f,.16f,.29f,.90f);
            FantasyGui.Fill(r,plate);
            FantasyGui.Fill(new Rect(r.x+2,r.y+2,r.width-4,2), new Color(.3f,.7f,1,.9f));
            FantasyGui.Fill(new Rect(r.x,r.y,2,r.height),new Color(.1f,.55f,1)); FantasyGui.Fill(new Rect(r.xMax-2,r.y,2,r.height),new Color(.1f,.55f,1));
            FantasyGui.Fill(new Rect(r.x,r.yMax-2,r.width,2),new Color(.04f,.35f,.8f));
        }
        else FantasyGui.Fill(new Rect(r.x+4,r.yMax-1,r.width-8,1),new Color(.38f,.39f,.40f,.35f));
    }
    public static bool Dropdown(Rect r,string label,bool expanded,FantasyGui ui,int fontSize=16)
    {
        // The arrow cap is a square at the right end, 3 pixels inside the panel's height.
        Panel(r); Rect cap = new Rect(r.xMax-r.height+3,r.y+3,r.height-6,r.height-6);
        ui.Frame(cap,new Color(.035f,.08f,.18f),FantasyGui.Gold); Color old = GUI.color; if(!GUI.enabled) GUI.color *= new Color(1,1,1,.4f);
        // When expanded, a negative UV height flips the arrow vertically.
        if (arrow) GUI.DrawTextureWithTexCoords(new Rect(cap.center.x-7,cap.center.y-5,14,10),arrow,expanded ? new Rect(0,1,1,-1) : new Rect(0,0,1,1));
        ui.Label(new Rect(r.x+14,r.y+3,r.width-r.height-18,r.height-6),label,fontSize,FantasyGui.LightGold,true,TextAnchor.MiddleLeft);
        GUI.color = old;
        // An invisible button over the whole rect, drawn last, makes the entire area clickable and
        // returns true on a click; the panel itself is not dimmed when disabled.
        return GUI.Button(r,GUIContent.none,GUIStyle.none);
    }
    public static bool Close(Rect r,FantasyGui ui)
    {
        Color old = GUI.color; if(!GUI.enabled) GUI.color *= new Color(1,1,1,.4f);
        // Hover is computed by hand because the button below draws nothing of its own.
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        ui.Frame(r,hover ? new Color(.22f,.055f,.035f) : new Color(.035f,.055f,.09f),FantasyGui.Gold);
        ui.Label(r,"×",26,hover ? FantasyGui.LightGold : new Color(.95f,.92f,.82f),false,TextAnchor.MiddleCenter);
        GUI.color = old; return GUI.Button(r,GUIContent.none,GUIStyle.none);
    }
}

/// <summary>Warcraft 3 weapon sound sets, played as spatial one-shots.</summary>
[CreateAssetMenu(menuName="Obvera/Звуки оружия")]
public sealed class WeaponAudioProfile : ScriptableObject
{
    public AudioClip[] swing = Array.Empty<AudioClip>();
    public AudioClip[] draw = Array.Empty<AudioClip>();
    public AudioClip[] launch = Array.Empty<AudioClip>();
    public AudioClip[] hit = Array.Empty<AudioClip>();
    public AudioClip[] woodHit = Array.Empty<AudioClip>();
    /// <summary>
    /// Each category has its own default volume, which callers pass to Play.
    /// </summary>
    [Range(0,1)] public float swingVolume=0.45f, drawVolume=0.30f, launchVolume=0.70f, hitVolume=0.60f;
    /// <summary>
    /// Sounds are at full volume within nearDistance and fade linearly to silence at farDistance.
    /// </summary>
    [Min(1)] public float nearDistance=18, farDistance=70;
    public AudioSource Play(AudioClip[] clips,Vector3 point,float volume)
    { if(clips==null||clips.Length==0) return null; return PlayClip(clips[UnityEngine.Random.Range(0,clips.Length)],point,volume,nearDistance,farDistance); }
    public static AudioSource PlayClip(AudioClip clip,Vector3 point,float volume,float nearDistance=18,float farDistance=70)
    {
        // Every sound gets its own GameObject placed at point.
        if(!clip) return null; GameObject speaker=new GameObject("Weapon sound — "+clip.name){transform={position=point}};
        AudioSource source=speaker.AddComponent<AudioSource>(); source.clip=clip; source.playOnAwake=false; source.spatialBlend=1;
        // maxDistance is kept at least one unit beyond minDistance.
        source.minDistance=nearDistance; source.maxDistance=Mathf.Max(nearDistance+1,farDistance); source.rolloffMode=AudioRolloffMode.Linear;
        // Volume is scaled by ClientSound.Effects, and pitch varies by up to 3% each way.
        source.dopplerLevel=0; source.priority=80; source.volume=volume*ClientSound.Effects; source.pitch=UnityEngine.Random.Range(0.97f,1.03f); source.Play();
        // Higher pitch plays faster, so the lifetime is length divided by pitch plus 0.1 seconds.
        // Example: a 1.2-second clip at pitch 1.03 is destroyed after about 1.27 seconds.
        UnityEngine.Object.Destroy(speaker,clip.length/source.pitch+0.1f); return source;
    }
}

/// <summary>Original Warcraft map data of a placed object.</summary>
public sealed class WarcraftMapObject : MonoBehaviour
{
    public string originalId, originalModel, category;
    public int creationNumber, originalOwner, originalLife;
    /// <summary>
    /// Kept apart from the transform, which may differ from the map position.
    /// </summary>
    public Vector3 warcraftPosition;
    public bool hiddenInPeacefulVersion;
}
