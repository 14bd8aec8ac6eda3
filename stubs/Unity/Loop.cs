// Stand-in for the Unity engine: the frame loop (Engine.Step), behaviours and their messages,
// coroutines, Invoke, Time and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

// Drives every live behaviour; the host calls Step once per frame.
public static class Engine
{
    private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
    internal static readonly List<Collider> s_colliders = new List<Collider>();
    internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
    internal static readonly List<Invocation> s_invokes = new List<Invocation>();
    private static readonly List<Object> s_doomed = new List<Object>();
    private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

    public static void Step(float deltaTime)
    {
        // No FixedUpdate is ever sent in this stub, while Unity calls it on its own fixed
        // timestep, apart from Update.
        Time.Advance(deltaTime);
        s_behaviours.RemoveAll(b => b.destroyed);
        MonoBehaviour[] all = s_behaviours.ToArray();
        foreach (MonoBehaviour b in all)
        {
            if (b._started || !Live(b)) continue;
            b._started = true;
            Send(b, "Start");
        }
        foreach (MonoBehaviour b in all)
        {
            if (b._started && Live(b)) Send(b, "Update");
        }
        foreach (Coroutine c in s_coroutines.ToArray())
        {
            if (Object.IsNull(c.owner)) c.done = true;
            else if (!c.done && c.Ready) c.Advance();
        }
        s_coroutines.RemoveAll(c => c.done);
        foreach (Invocation inv in s_invokes.ToArray())
        {
            if (Object.IsNull(inv.owner)) s_invokes.Remove(inv);
            else if (Time.s_time >= inv.next && inv.owner.gameObject.activeInHierarchy) inv.Run();
        }
        Physics.CheckTriggers();
        foreach (MonoBehaviour b in all)
        {
            if (b._started && Live(b)) Send(b, "LateUpdate");
        }
        while (s_doomed.Count > 0)
        {
            Object[] batch = s_doomed.ToArray();
            s_doomed.Clear();
            foreach (Object o in batch) DestroyNow(o);
        }
        Input.EndFrame();
    }

    private static bool Live(MonoBehaviour b) => !b.destroyed && b._awake && b.gameObject.activeInHierarchy;

    internal static void Register(Component c)
    {
        if (c is MonoBehaviour b) s_behaviours.Add(b);
        else if (c is Collider col) s_colliders.Add(col);
    }

    // Finds a message on the type or its bases, at any access level.
    internal static MethodInfo FindMethod(Type type, string name, int argCount)
    {
        if (s_methods.TryGetValue((type, name), out MethodInfo found)) return found;
        for (Type t = type; found == null && t != null; t = t.BaseType)
        {
            found = Array.Find(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                m => m.Name == name && m.GetParameters().Length == argCount);
        }
        return s_methods[(type, name)] = found;
    }

    // An exception in a message is logged and the frame goes on, as in the engine.
    internal static object Send(object target, string message, params object[] args)
    {
        MethodInfo m = FindMethod(target.GetType(), message, args.Length);
        try
        {
            return m?.Invoke(target, args);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException ?? e);
            return null;
        }
    }

    internal static void Wake(MonoBehaviour b)
    {
        if (b._awake) return;
        b._awake = true;
        Send(b, "Awake");
    }

    // Wakes, or stops the coroutines of, a hierarchy whose active state changed, but not inactive children.
    internal static void ActiveChanged(GameObject go, bool active)
    {
        foreach (Component c in go.comps.ToArray())
        {
            if (!(c is MonoBehaviour b) || b.destroyed) continue;
            // No OnEnable or OnDisable message is sent in this stub, while Unity sends them as a
            // behaviour's object turns active or inactive.
            if (active && go.activeInHierarchy) Wake(b);
            else if (!active) b.StopAllCoroutines();
        }
        foreach (Transform child in go.transform.children.ToArray())
        {
            if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, active);
        }
    }

    internal static void QueueDestroy(Object o)
    {
        if (!s_doomed.Contains(o)) s_doomed.Add(o);
    }

    internal static void DestroyNow(Object o)
    {
        if (Object.IsNull(o) || o.dying || o is Transform) return;
        o.dying = true;
        if (o is GameObject go)
        {
            // Every OnDestroy in the hierarchy runs while it is still whole.
            Farewell(go);
            go.transform.Reparent(null);
            Bury(go);
            return;
        }
        if (o is Component c)
        {
            if (c is MonoBehaviour b) Farewell(b);
            c.gameObject.comps.Remove(c);
        }
        o.destroyed = true;
    }

    private static void Farewell(GameObject go)
    {
        foreach (Component c in go.comps.ToArray())
        {
            if (c is MonoBehaviour b) Farewell(b);
        }
        foreach (Transform child in go.transform.children.ToArray()) Farewell(child.gameObject);
    }

    // Only behaviours that woke get OnDestroy, as in the engine.
    private static void Farewell(MonoBehaviour b)
    {
        if (!b.destroyed && b._awake) Send(b, "OnDestroy");
    }

    private static void Bury(GameObject go)
    {
        go.destroyed = true;
        foreach (Component c in go.comps) c.destroyed = true;
        foreach (Transform child in go.transform.children) Bury(child.gameObject);
    }
}

internal sealed class Invocation
{
    public MonoBehaviour owner;
    public string method;
    public double next;
    public float rate;

    public void Run()
    {
        // A rate of zero or less becomes 1e-4 seconds here, while Unity's InvokeRepeating throws
        // an exception for such a rate.
        next += Math.Max(rate, 1e-4f);
        Engine.Send(owner, method);
    }
}

public class Behaviour : Component
{
}

public class MonoBehaviour : Behaviour
{
    internal bool _awake, _started;

    // As in the engine, a coroutine runs to its first yield at once; an inactive object starts none.
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        // On an inactive object this stub returns null without a word, while Unity also logs an
        // error that the coroutine could not be started.
        if (routine == null || destroyed || !gameObject.activeInHierarchy) return null;
        var c = new Coroutine { owner = this, routine = routine };
        Engine.s_coroutines.Add(c);
        c.Advance();
        return c;
    }

    public void StopAllCoroutines() => Engine.s_coroutines.ForEach(c => c.done |= ReferenceEquals(c.owner, this));

    public void InvokeRepeating(string methodName, float time, float repeatRate)
    {
        if (Engine.FindMethod(GetType(), methodName, 0) == null)
        {
            Debug.LogError("Trying to Invoke method: " + GetType().Name + "." + methodName + " couldn't be called.");
            return;
        }
        Engine.s_invokes.Add(new Invocation { owner = this, method = methodName, next = Time.s_time + time, rate = repeatRate });
    }
}

public class YieldInstruction
{
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;

    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

public sealed class WaitForSecondsRealtime
{
    internal readonly float seconds;

    public WaitForSecondsRealtime(float time) => seconds = time;
}

// A running coroutine; an exception ends it, and is logged.
public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour owner;
    internal IEnumerator routine;
    internal bool done;
    private double _gameUntil, _realUntil;
    private int _frame;

    internal Coroutine()
    {
    }

    // Never twice in one frame, and not before its wait is over.
    internal bool Ready => Time.s_time >= _gameUntil && Time.s_unscaled >= _realUntil && _frame != Time.frameCount;

    internal void Advance()
    {
        _frame = Time.frameCount;
        _gameUntil = _realUntil = 0;
        try
        {
            done = !routine.MoveNext();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            done = true;
        }
        if (done) return;
        // Any other yielded value, a Coroutine included, only waits for the next frame in this
        // stub, unlike Unity, which waits for a yielded coroutine to finish.
        if (routine.Current is WaitForSeconds w) _gameUntil = Time.s_time + w.seconds;
        else if (routine.Current is WaitForSecondsRealtime r) _realUntil = Time.s_unscaled + r.seconds;
    }
}

public static class Time
{
    internal static double s_time, s_unscaled;

    public static float time => (float)s_time;
    public static float unscaledTime => (float)s_unscaled;
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static int frameCount { get; private set; }

    // Nothing slows the game down here, so game time and real time advance alike.
    internal static void Advance(float dt)
    {
        frameCount++;
        unscaledDeltaTime = deltaTime = dt;
        s_unscaled += dt;
        s_time += dt;
    }
}

// Writes in the shape of the BepInEx console, where the engine's log shows up.
public static class Debug
{
    public static void LogError(object message) => Write("Error  ", message);
    public static void LogException(Exception exception) => Write("Error  ", exception);

    private static void Write(string level, object message) => System.Console.WriteLine("[" + level + ":Unity Log] " + message);
}
