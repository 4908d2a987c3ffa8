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

    sealed class Invocation { public MonoBehaviour owner; public string method; public float at, rate; }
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
            RunCoroutines(false);
            RunStarts();
            foreach (var mb in Lifecycle.Ordered()) if (Runs(mb) && mb.m_started) Lifecycle.CallMessage(mb, "LateUpdate");
            Safe(() => GuiPass.RunFrame(GuiCalls()));
            RunCoroutines(true);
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

    /// <summary>Sends a message with at most one argument to every live behaviour that has it (OnApplicationFocus, OnApplicationPause...).</summary>
    public static void Broadcast(string message, object arg = null) {
        foreach (var mb in Lifecycle.s_behaviours.ToArray()) if (!mb.m_destroyed && mb.m_gameObject.activeInHierarchy) Lifecycle.CallByName(mb, message, arg);
    }

    /// <summary>Ends the run as the player does on quit: OnApplicationQuit, Application.quitting, then every object is destroyed.</summary>
    public static void Shutdown() {
        Broadcast("OnApplicationQuit");
        Application.RaiseQuitting();
        foreach (var go in GameObject.s_all.ToArray()) if (!Object.IsNull(go) && go.transform.m_parent == null) Lifecycle.DestroyNow(go);
        PlayerPrefs.Save();
    }

    /// <summary>Sleeps so frames follow Application.targetFrameRate (60 when unset).</summary>
    public static void WaitForNextFrame() {
        var fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
        var left = 1000.0 / fps - s_frameClock.Elapsed.TotalMilliseconds;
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
    internal static void AddInvoke(MonoBehaviour mb, string method, float time, float rate) => s_invokes.Add(new Invocation { owner = mb, method = method, at = Time.time + Math.Max(0, time), rate = rate });
    internal static void CancelInvoke(MonoBehaviour mb, string method) => s_invokes.RemoveAll(i => i.owner == (object)mb && (method == null || i.method == method));
    internal static bool IsInvoking(MonoBehaviour mb, string method) => s_invokes.Any(i => i.owner == (object)mb && (method == null || i.method == method));
    static void RunInvokes() {
        var now = Time.time;
        foreach (var inv in s_invokes.Where(i => i.at <= now).OrderBy(i => i.at).ToArray()) {
            if (Object.IsNull(inv.owner)) { s_invokes.Remove(inv); continue; }
            if (!s_invokes.Contains(inv)) continue;
            if (inv.rate >= 0) inv.at += Math.Max(inv.rate, 0.0001f); else s_invokes.Remove(inv);
            if (!inv.owner.m_gameObject.activeInHierarchy) continue;
            var m = Lifecycle.Find(inv.owner.GetType(), inv.method);
            if (m == null) Debug.LogError($"Trying to Invoke method: {inv.owner.GetType().Name}.{inv.method} couldn't be called.");
            else Lifecycle.Call(inv.owner, m);
        }
        s_invokes.RemoveAll(i => Object.IsNull(i.owner));
    }

    // ---- coroutines
    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
        var c = new Coroutine { owner = owner, routine = routine };
        s_coroutines.Add(c);
        Step(c);
        return c;
    }
    internal static void StopCoroutine(MonoBehaviour owner, Coroutine c) { if (c != null && c.owner == (object)owner) Finish(c, false); }
    internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine) { foreach (var c in s_coroutines.ToArray()) if (c.owner == (object)owner && c.routine == routine) Finish(c, false); }
    internal static void StopCoroutine(MonoBehaviour owner, string method) { foreach (var c in s_coroutines.ToArray()) if (c.owner == (object)owner && c.routine.GetType().Name.StartsWith("<" + method + ">")) Finish(c, false); }
    internal static void StopAllCoroutines(MonoBehaviour owner) { foreach (var c in s_coroutines.ToArray()) if (c.owner == (object)owner) Finish(c, false); }
    static void Finish(Coroutine c, bool resumeWaiters) {
        if (c.done) return;
        c.done = true; s_coroutines.Remove(c);
        foreach (var w in c.waiters.ToArray()) { w.waitFor = null; if (resumeWaiters && !w.done) Step(w); }
        c.waiters.Clear();
    }
    static void Step(Coroutine c) {
        if (c.done) return;
        c.ClearWait();
        bool more;
        try { more = c.routine.MoveNext(); } catch (Exception e) { Debug.LogException(e, c.owner); more = false; }
        if (!more) { Finish(c, true); return; }
        var y = c.routine.Current;
        c.frame = Time.frameCount;
        switch (y) {
            case null: break;
            case WaitForSeconds w: c.resumeAt = Time.time + w.m_Seconds; break;
            case WaitForEndOfFrame _: c.endOfFrame = true; break;
            case CustomYieldInstruction cy: c.custom = cy; break;
            case Coroutine other: if (!other.done) { c.waitFor = other; other.waiters.Add(c); } break;
            case IEnumerator nested: {
                var child = new Coroutine { owner = c.owner, routine = nested };
                s_coroutines.Add(child);
                c.waitFor = child; child.waiters.Add(c);
                Step(child);
                break;
            }
            case AsyncOperation op: c.op = op; break;
        }
    }
    static bool Ready(Coroutine c, bool endOfFrame) {
        if (c.waitFor != null) return false;
        if (endOfFrame != c.endOfFrame) return false;
        if (c.endOfFrame) return true;
        if (c.frame >= Time.frameCount) return false;
        if (c.resumeAt > 0 && Time.time < c.resumeAt) return false;
        if (c.custom != null) { bool wait; try { wait = c.custom.keepWaiting; } catch (Exception e) { Debug.LogException(e); wait = false; } if (wait) return false; }
        if (c.op != null && !c.op.isDone) return false;
        return true;
    }
    static void RunCoroutines(bool endOfFrame) {
        foreach (var c in s_coroutines.ToArray()) {
            if (c.done) continue;
            if (Object.IsNull(c.owner) || !c.owner.m_gameObject.activeInHierarchy) { Finish(c, false); continue; }
            if (Ready(c, endOfFrame)) Step(c);
        }
    }
}

public class YieldInstruction { }
public sealed class Coroutine : YieldInstruction {
    internal MonoBehaviour owner; internal IEnumerator routine; internal bool done, endOfFrame;
    internal int frame; internal float resumeAt; internal CustomYieldInstruction custom; internal AsyncOperation op; internal Coroutine waitFor;
    internal readonly List<Coroutine> waiters = new List<Coroutine>();
    internal Coroutine() { }
    internal void ClearWait() { endOfFrame = false; resumeAt = 0; custom = null; op = null; waitFor = null; }
}
public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
public sealed class WaitForEndOfFrame : YieldInstruction { }
public sealed class WaitForFixedUpdate : YieldInstruction { }
public abstract class CustomYieldInstruction : IEnumerator {
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}
public class WaitForSecondsRealtime : CustomYieldInstruction {
    float m_until = -1;
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) { waitTime = time; }
    public override bool keepWaiting { get { if (m_until < 0) m_until = Time.realtimeSinceStartup + waitTime; if (Time.realtimeSinceStartup < m_until) return true; m_until = -1; return false; } }
    public override void Reset() { m_until = -1; }
}
public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> m_p; public WaitUntil(Func<bool> predicate) { m_p = predicate; } public override bool keepWaiting => !m_p(); }
public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> m_p; public WaitWhile(Func<bool> predicate) { m_p = predicate; } public override bool keepWaiting => m_p(); }

public class AsyncOperation : YieldInstruction {
    bool m_done; Action<AsyncOperation> m_completed;
    public bool isDone => m_done;
    public float progress => m_done ? 1f : 0f;
    public int priority { get; set; }
    public bool allowSceneActivation { get; set; } = true;
    public event Action<AsyncOperation> completed { add { if (m_done) value(this); else m_completed += value; } remove => m_completed -= value; }
    internal void Complete() { if (m_done) return; m_done = true; var c = m_completed; m_completed = null; c?.Invoke(this); }
    internal static T Done<T>(T op) where T : AsyncOperation { op.Complete(); return op; }
}
}
