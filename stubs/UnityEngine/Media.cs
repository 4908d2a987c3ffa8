// Stand-in for the engine API: audio, legacy animation, Animator, particles, curves and gradients, and terrain.
// Nothing plays or is drawn: components keep what is set; play state follows the clip length on the game clock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {

/// <summary>
/// Imitates engine audio, legacy animation, particle emission and terrain types as plain state
/// holders; an AudioSource works out its play state from when Play was called on the unscaled
/// clock, and terrain heights are bilinearly sampled from a square grid that terrain raycasts also
/// read.
/// </summary>
public enum AudioRolloffMode { Logarithmic, Linear }
public enum AudioDataLoadState { Unloaded, Loaded = 2 }

public sealed class AudioClip : Object {
    public int samples { get; private set; }
    public int channels { get; private set; } = 1;
    public int frequency { get; private set; } = 44100;
    public float length => frequency > 0 ? (float)samples / frequency : 0f;
    public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
    /// <summary>
    /// Nothing is loaded here: loadState is always Loaded and LoadAudioData returns true, whereas
    /// Unity can report an unloaded clip and loading can fail.
    /// </summary>
    public bool LoadAudioData() => true;
    /// <summary>
    /// The stream argument is ignored here, unlike Unity, which makes a streamed clip when it is
    /// true.
    /// </summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
}

public class AudioSource : Behaviour {
    float m_startedAt = -1, m_pausedAt = -1;
    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public float dopplerLevel { get; set; } = 1f;
    public int priority { get; set; } = 128;
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public AudioRolloffMode rolloffMode { get; set; }
    public bool isPlaying => m_startedAt >= 0 && m_pausedAt < 0 && clip != null && (loop || time < clip.length);
    /// <summary>
    /// Setting time on a stopped source here sets a start point, so isPlaying can turn true without
    /// Play; in Unity it only moves the playhead.
    /// </summary>
    public float time { get => m_startedAt < 0 ? 0f : ((m_pausedAt >= 0 ? m_pausedAt : Time.unscaledTime) - m_startedAt) * Math.Abs(pitch); set => m_startedAt = Time.unscaledTime - value; }
    public void Play() { m_startedAt = Time.unscaledTime; m_pausedAt = -1; }
    public void PlayDelayed(float delay) { m_startedAt = Time.unscaledTime + delay; m_pausedAt = -1; }
    /// <summary>
    /// Empty in this stub; Unity plays the clip once over whatever the source is already playing.
    /// </summary>
    public void PlayOneShot(AudioClip clip) { }
    public void PlayOneShot(AudioClip clip, float volumeScale) { }
    public void Stop() { m_startedAt = -1; m_pausedAt = -1; }
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) {
        if (clip == null) return;
        var go = new GameObject("One shot audio"); go.transform.position = position;
        var s = go.AddComponent<AudioSource>(); s.clip = clip; s.volume = volume; s.spatialBlend = 1f; s.Play();
        Object.Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
    }
}
public class AudioListener : Behaviour {
    public static float volume { get; set; } = 1f;
}

public enum WrapMode { Once = 1, Loop = 2, Default = 0, ClampForever = 8 }
public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
public enum AnimationCullingType { AlwaysAnimate = 0, BasedOnRenderers = 1 }

public struct Keyframe {
    public float time, value;
    public Keyframe(float time, float value) { this.time = time; this.value = value; }
}
[Serializable]
public class AnimationCurve {
    List<Keyframe> m_keys = new List<Keyframe>();
    public AnimationCurve(params Keyframe[] keys) { m_keys = keys.OrderBy(k => k.time).ToList(); }
    public float Evaluate(float t) {
        if (m_keys.Count == 0) return 0f;
        if (m_keys.Count == 1) return m_keys[0].value;
        var first = m_keys[0]; var last = m_keys[m_keys.Count - 1];
        if (t <= first.time) return first.value;
        if (t >= last.time) return last.value;
        for (int i = 0; i < m_keys.Count - 1; i++) {
            var a = m_keys[i]; var b = m_keys[i + 1];
            if (t > b.time) continue;
            var dt = b.time - a.time; if (dt <= 0) return b.value;
            var s = (t - a.time) / dt;
            float s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (-2 * s3 + 3 * s2) * b.value;
        }
        return last.value;
    }
}



public sealed class AnimationClip : Object {
    public float length { get; set; } = 1f;
    public WrapMode wrapMode { get; set; }
    public bool isLooping => wrapMode == WrapMode.Loop;
    /// <summary>
    /// Empty here, so no pose is applied, unlike Unity, which sets the object's animated properties
    /// to their values at that time.
    /// </summary>
    public void SampleAnimation(GameObject go, float time) { }
}

public class AnimationState {
    float m_time;
    public string name { get; set; }
    public AnimationClip clip { get; internal set; }
    public bool enabled { get; set; }
    public float weight { get; set; }
    public float speed { get; set; } = 1f;
    public int layer { get; set; }
    public WrapMode wrapMode { get; set; }
    public float length => clip != null ? clip.length : 0f;
    public float time { get => m_time; set => m_time = value; }
    public float normalizedTime { get => length > 0 ? m_time / length : 0f; set => m_time = value * length; }
}

public class Animation : Behaviour, IEnumerable {
    readonly List<AnimationState> m_states = new List<AnimationState>();
    public AnimationClip clip { get; set; }
    public bool playAutomatically { get; set; } = true;
    public WrapMode wrapMode { get; set; }
    public AnimationCullingType cullingType { get; set; }
    AnimationState State(string name) => m_states.FirstOrDefault(s => s.name == name);
    public AnimationState this[string name] => State(name);
    public bool isPlaying => m_states.Any(s => s.enabled);
    public bool IsPlaying(string name) { var s = State(name); return s != null && s.enabled; }
    public AnimationClip GetClip(string name) => State(name)?.clip;
    public bool Play(string animation, PlayMode mode = PlayMode.StopSameLayer) {
        var s = State(animation); if (s == null) return false;
        foreach (var o in m_states) if (o != s && (mode == PlayMode.StopAll || o.layer == s.layer)) { o.enabled = false; o.weight = 0; o.time = 0; }
        s.enabled = true; s.weight = 1; s.time = 0;
        return true;
    }
    /// <summary>
    /// fadeLength is ignored here: the target state takes full weight at once, where Unity blends
    /// weights over fadeLength seconds.
    /// </summary>
    public void CrossFade(string animation, float fadeLength = 0.3f, PlayMode mode = PlayMode.StopSameLayer) => Play(animation, mode);
    public void Stop() { foreach (var s in m_states) { s.enabled = false; s.time = 0; s.weight = 0; } }
    public void Sample() { }
    public IEnumerator GetEnumerator() => m_states.ToArray().GetEnumerator();
}


public class Animator : Behaviour { }
public class ParticleSystem : Component {
    float m_rate = 10f;
    // The emission module is a view onto its system: a copy of it still sets the system's rate.
    public EmissionModule emission => new EmissionModule(this);
    public struct EmissionModule {
        readonly ParticleSystem m_system;
        internal EmissionModule(ParticleSystem system) { m_system = system; }
        public MinMaxCurve rateOverTime { get => m_system.m_rate; set => m_system.m_rate = value.constant; }
    }
    public struct MinMaxCurve {
        public float constant;
        public MinMaxCurve(float constant) { this.constant = constant; }
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }
}

// ---- terrain
public struct TreeInstance {
    public Vector3 position;
    public float widthScale, heightScale, rotation;
    public int prototypeIndex;
}
public sealed class TreePrototype {
    public TreePrototype(TreePrototype other) { prefab = other.prefab; bendFactor = other.bendFactor; navMeshLod = other.navMeshLod; }
    public GameObject prefab { get; set; }
    public float bendFactor { get; set; }
    public int navMeshLod { get; set; }
}
public sealed class TerrainData : Object {
    int m_res = 33; float[,] m_heights = new float[33, 33]; Vector3 m_size = new Vector3(1000, 600, 1000);
    TreeInstance[] m_trees = new TreeInstance[0];
    public Vector3 size { get => m_size; set => m_size = value; }
    public int heightmapResolution { get => m_res; set { m_res = Mathf.Clamp(value, 33, 4097); m_heights = new float[m_res, m_res]; } }
    public TreePrototype[] treePrototypes { get; set; } = new TreePrototype[0];
    public TreeInstance[] treeInstances { get => (TreeInstance[])m_trees.Clone(); set => m_trees = (TreeInstance[])(value ?? new TreeInstance[0]).Clone(); }
    public void SetTreeInstances(TreeInstance[] instances, bool snapToHeightmap) { treeInstances = instances; if (snapToHeightmap) for (int i = 0; i < m_trees.Length; i++) m_trees[i].position.y = GetInterpolatedHeight(m_trees[i].position.x, m_trees[i].position.z) / Math.Max(m_size.y, 1e-6f); }
    public float GetInterpolatedHeight(float u, float v) {
        u = Mathf.Clamp01(u) * (m_res - 1); v = Mathf.Clamp01(v) * (m_res - 1);
        int x0 = (int)u, y0 = (int)v, x1 = Math.Min(x0 + 1, m_res - 1), y1 = Math.Min(y0 + 1, m_res - 1); float fx = u - x0, fy = v - y0;
        var h = Mathf.Lerp(Mathf.Lerp(m_heights[y0, x0], m_heights[y0, x1], fx), Mathf.Lerp(m_heights[y1, x0], m_heights[y1, x1], fx), fy);
        return h * m_size.y;
    }
    public Vector3 GetInterpolatedNormal(float u, float v) {
        float du = 1f / (m_res - 1), sx = m_size.x * du, sz = m_size.z * du;
        float hl = GetInterpolatedHeight(u - du, v), hr = GetInterpolatedHeight(u + du, v), hd = GetInterpolatedHeight(u, v - du), hu = GetInterpolatedHeight(u, v + du);
        return new Vector3((hl - hr) / (2 * sx), 1f, (hd - hu) / (2 * sz)).normalized;
    }
}
public class Terrain : Behaviour {
    public TerrainData terrainData { get; set; }
    public Material materialTemplate { get; set; }
    public Vector3 GetPosition() => transform.position;
    MaterialPropertyBlock m_splat;
    public void SetSplatMaterialPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) m_splat = null; else { m_splat = new MaterialPropertyBlock(); m_splat.CopyFrom(properties); } }
    public void GetSplatMaterialPropertyBlock(MaterialPropertyBlock dest) { if (m_splat != null) dest.CopyFrom(m_splat); else dest.Clear(); }
    public float SampleHeight(Vector3 worldPosition) {
        if (terrainData == null) return 0f;
        var o = transform.position; var s = terrainData.size;
        return terrainData.GetInterpolatedHeight((worldPosition.x - o.x) / s.x, (worldPosition.z - o.z) / s.z);
    }
}
}
