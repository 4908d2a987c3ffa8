// Stand-in for the engine API: the player's frame loop (Start, Update, Invoke, coroutines, LateUpdate, IMGUI pass,
// deferred destroys) and the start-up hooks, driven by the player program (Obvera.exe).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine {

public static class EngineLoop {
    /// <summary>Application.Quit was called, or the input commands ended (`quit` or end of input).</summary>
    public static bool QuitRequested { get => s_quit || InputCommands.QuitRequested; internal set => s_quit = value; }
    static bool s_quit;

    sealed class Invocation { public MonoBehaviour owner; public string method; public float at; }
    sealed class Timed { public Object obj; public float at; }
    static readonly List<Invocation> s_invokes = new List<Invocation>();
    static readonly List<Timed> s_destroys = new List<Timed>();
    static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
    static readonly Stopwatch s_frameClock = Stopwatch.StartNew();
    static bool s_inFrame;

    /// <summary>Runs the [RuntimeInitializeOnLoadMethod] hooks of one load type found in the assembly.</summary>
    public static void RunInitializeHooks(Assembly assembly, RuntimeInitializeLoadType loadType) {
        Type[] types;
        try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
        foreach (var t in types)
            foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (a == null || a.loadType != loadType || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                try { m.Invoke(null, null); } catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            }
    }

    /// <summary>The engine's start-up order: SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen, BeforeSceneLoad hooks,
    /// then the scene is built (Awake/OnEnable of its objects after all are created), sceneLoaded, then AfterSceneLoad hooks.</summary>
    public static void Boot(Assembly game, string sceneName, Action buildScene) {
        RunInitializeHooks(game, RuntimeInitializeLoadType.SubsystemRegistration);
        RunInitializeHooks(game, RuntimeInitializeLoadType.AfterAssembliesLoaded);
        RunInitializeHooks(game, RuntimeInitializeLoadType.BeforeSplashScreen);
        RunInitializeHooks(game, RuntimeInitializeLoadType.BeforeSceneLoad);
        BuildScene(sceneName, buildScene);
        RunInitializeHooks(game, RuntimeInitializeLoadType.AfterSceneLoad);
    }

    /// <summary>Builds a scene in code like a scene load: components added inside <paramref name="build"/> get Awake/OnEnable
    /// only when it returns (so fields can be set first), then SceneManager.sceneLoaded is raised.</summary>
    public static void BuildScene(string sceneName, Action build) {
        var scene = SceneManager.BeginLoad(sceneName);
        Lifecycle.BeginDefer();
        try { build?.Invoke(); } finally { Lifecycle.EndDefer(); }
        SceneManager.EndLoad(scene);
    }

    /// <summary>One player frame.</summary>
    public static void RunFrame() {
        if (s_inFrame) return;
        s_inFrame = true;
        try {
            Time.BeginFrame();
            Safe(InputCommands.BeginFrame);
            RunStarts();
            foreach (var mb in Lifecycle.Ordered()) if (Runs(mb) && mb.m_started) Lifecycle.CallMessage(mb, "Update");
            RunInvokes();
            RunCoroutines();
            RunStarts();
            foreach (var mb in Lifecycle.Ordered()) if (Runs(mb) && mb.m_started) Lifecycle.CallMessage(mb, "LateUpdate");
            Safe(() => GuiPass.RunFrame(GuiCalls()));
            ProcessDestroys();
        } finally { s_inFrame = false; }
    }
    static void Safe(Action a) { if (a == null) return; try { a(); } catch (Exception e) { Debug.LogException(e); } }
    static bool Runs(MonoBehaviour mb) => !mb.m_destroyed && mb.m_enabled && mb.m_onEnabled && mb.m_gameObject.activeInHierarchy;
    static void RunStarts() {
        foreach (var mb in Lifecycle.Ordered())
            if (!mb.m_started && Runs(mb)) { mb.m_started = true; Lifecycle.CallMessage(mb, "Start"); }
    }

    // OnGUI of every enabled behaviour of an active object, in order, for the IMGUI pass (each delegate's Target is its behaviour).
    static List<Action> GuiCalls() {
        var calls = new List<Action>();
        foreach (var mb in Lifecycle.Ordered()) {
            var m = Lifecycle.Find(mb.GetType(), "OnGUI");
            if (m == null || !Runs(mb)) continue;
            calls.Add((Action)Delegate.CreateDelegate(typeof(Action), mb, m));
        }
        return calls;
    }

    /// <summary>Ends the run as the player does on quit: Application.quitting, then every object is destroyed.</summary>
    public static void Shutdown() {
        Application.RaiseQuitting();
        foreach (var go in GameObject.s_all.ToArray()) if (!Object.IsNull(go) && go.transform.m_parent == null) Lifecycle.DestroyNow(go);
        PlayerPrefs.Save();
    }

    /// <summary>Sleeps so frames follow 60 a second (the client sets no Application.targetFrameRate).</summary>
    public static void WaitForNextFrame() {
        var left = 1000.0 / 60 - s_frameClock.Elapsed.TotalMilliseconds;
        if (left > 1) Thread.Sleep((int)left);
        s_frameClock.Restart();
    }

    // ---- deferred destroys
    internal static void ScheduleDestroy(Object obj, float at) => s_destroys.Add(new Timed { obj = obj, at = at });
    internal static void ProcessDestroys() {
        var now = Time.time;
        var due = s_destroys.Where(d => d.at <= now).ToArray();
        s_destroys.RemoveAll(d => d.at <= now || Object.IsNull(d.obj));
        foreach (var d in due) { d.obj.m_pendingDestroy = false; Lifecycle.DestroyNow(d.obj); }
    }

    // ---- Invoke
    internal static void AddInvoke(MonoBehaviour mb, string method, float time) => s_invokes.Add(new Invocation { owner = mb, method = method, at = Time.time + Math.Max(0, time) });
    internal static void CancelInvoke(MonoBehaviour mb, string method) => s_invokes.RemoveAll(i => i.owner == (object)mb && i.method == method);
    static void RunInvokes() {
        var now = Time.time;
        foreach (var inv in s_invokes.Where(i => i.at <= now).OrderBy(i => i.at).ToArray()) {
            if (!s_invokes.Remove(inv) || Object.IsNull(inv.owner) || !inv.owner.m_gameObject.activeInHierarchy) continue;
            var m = Lifecycle.Find(inv.owner.GetType(), inv.method);
            if (m == null) Debug.LogError($"Trying to Invoke method: {inv.owner.GetType().Name}.{inv.method} couldn't be called.");
            else Lifecycle.Call(inv.owner, m);
        }
        s_invokes.RemoveAll(i => Object.IsNull(i.owner));
    }

    // ---- coroutines: a routine resumes in the next frame, whatever it yields (null, or an AsyncOperation, done when made)
    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
        var c = new Coroutine { owner = owner, routine = routine };
        s_coroutines.Add(c);
        Step(c);
        return c;
    }
    internal static void StopAllCoroutines(MonoBehaviour owner) { foreach (var c in s_coroutines.ToArray()) if (c.owner == (object)owner) Finish(c); }
    static void Finish(Coroutine c) { c.done = true; s_coroutines.Remove(c); }
    static void Step(Coroutine c) {
        bool more;
        try { more = c.routine.MoveNext(); } catch (Exception e) { Debug.LogException(e, c.owner); more = false; }
        if (!more) { Finish(c); return; }
        c.frame = Time.frameCount;
    }
    static void RunCoroutines() {
        foreach (var c in s_coroutines.ToArray()) {
            if (c.done) continue;
            if (Object.IsNull(c.owner) || !c.owner.m_gameObject.activeInHierarchy) { Finish(c); continue; }
            if (c.frame < Time.frameCount) Step(c);
        }
    }
}

public sealed class Coroutine {
    internal MonoBehaviour owner; internal IEnumerator routine; internal bool done;
    internal int frame;
    internal Coroutine() { }
}

/// <summary>Every load of the stand-in finishes at once, so an operation is done when it is made.</summary>
public class AsyncOperation {
    public bool isDone => true;
    public float progress => 1f;
}
}
