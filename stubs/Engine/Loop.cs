// Stand-in for the game engine's player loop: one simulated clock, Start/Update/coroutines/LateUpdate/OnGUI, then the frame's destroys.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    /// <summary>
    /// This value advances by each frame's deltaTime, so it follows the simulated clock. Unity's
    /// realtimeSinceStartup follows wall-clock time, so WaitForSecondsRealtime here waits in
    /// simulated time.
    /// </summary>
    public static float realtimeSinceStartup { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class EngineLoop
{
    internal static readonly List<Object> destroyQueue = new();
    static readonly List<Coroutine> routines = new();

    // Runs one frame: the host calls this once a frame.
    public static void Frame(float deltaTime)
    {
        Networking.UnityWebRequest.Settle();
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.realtimeSinceStartup += deltaTime;
        Time.frameCount++;
        InputSystem.Keyboard.current.NextFrame();
        GUI.NextFrame();

        var behaviours = Live<MonoBehaviour>();
        foreach (var b in behaviours)
            if (!b.started && Ready(b))
            {
                b.started = true;
                if (Life.Call(b, "Start") is IEnumerator e) b.StartCoroutine(e);
            }
        foreach (var b in behaviours) if (b.started && Ready(b)) Life.Call(b, "Update");
        foreach (var agent in Live<AI.NavMeshAgent>()) if (Ready(agent)) agent.Step(deltaTime);
        foreach (var r in routines.ToArray()) r.Step();
        routines.RemoveAll(r => r.done);
        foreach (var b in behaviours) if (b.started && Ready(b)) Life.Call(b, "LateUpdate");
        // OnGUI runs once a frame here. Unity may call it several times a frame, once for each GUI
        // event such as layout and repaint.
        foreach (var b in Live<MonoBehaviour>()) if (Ready(b)) Life.Call(b, "OnGUI");
        GUI.EndFrame();

        while (destroyQueue.Count > 0)
        {
            var batch = destroyQueue.ToArray();
            destroyQueue.Clear();
            foreach (var o in batch) Life.DestroyNow(o);
        }
    }

    static bool Ready(Behaviour b) => !b.destroyed && b.isActiveAndEnabled;

    static List<T> Live<T>() where T : Component
    {
        var found = new List<T>();
        foreach (var go in GameObject.all.ToArray())
            if (go.activeInHierarchy)
                foreach (var c in go.components) if (c is T t) found.Add(t);
        return found;
    }

    internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
    {
        var c = new Coroutine(owner, routine);
        routines.Add(c);
        c.Step();
        return c;
    }

    internal static void StopRoutines(MonoBehaviour owner, IEnumerator routine)
    {
        foreach (var r in routines)
            if (r.owner == (object)owner && (routine == null || r.root == routine)) r.done = true;
    }
}

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public void Reset() { }
}

public sealed class WaitForSecondsRealtime : CustomYieldInstruction
{
    readonly float until;
    public WaitForSecondsRealtime(float time) => until = Time.realtimeSinceStartup + time;
    public override bool keepWaiting => Time.realtimeSinceStartup < until;
}

public sealed class WaitUntil : CustomYieldInstruction
{
    readonly Func<bool> predicate;
    public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
    public override bool keepWaiting => !predicate();
}

public abstract class AsyncOperation : YieldInstruction
{
    public abstract bool isDone { get; }
}

// A running coroutine: a stack of enumerators (nested IEnumerators run inside it) and what it waits for.
public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour owner;
    internal readonly IEnumerator root;
    readonly Stack<IEnumerator> stack = new();
    static readonly object nextFrame = new();
    internal bool done;
    object waitingFor;
    float resumeAt;
    int steppedFrame = -1;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        root = routine;
        stack.Push(routine);
    }

    bool Waiting => waitingFor switch
    {
        WaitForSeconds => Time.time < resumeAt,
        Coroutine c => !c.done,
        CustomYieldInstruction y => y.keepWaiting,
        AsyncOperation op => !op.isDone,
        _ => false,
    };

    internal void Step()
    {
        if (done || steppedFrame == Time.frameCount && waitingFor != null) return;
        if (owner.destroyed || !owner.gameObject.activeInHierarchy) { done = true; return; }
        if (Waiting) return;
        steppedFrame = Time.frameCount;
        waitingFor = null;
        while (true)
        {
            var top = stack.Peek();
            bool moved;
            try { moved = top.MoveNext(); }
            catch (Exception e) { Life.Report(e); done = true; return; }
            if (!moved)
            {
                stack.Pop();
                if (stack.Count == 0) { done = true; return; }
                continue;
            }
            var y = top.Current;
            if (y is IEnumerator inner and not CustomYieldInstruction) { stack.Push(inner); continue; }
            if (y is WaitForSeconds w) resumeAt = Time.time + w.seconds;
            waitingFor = y ?? nextFrame;
            return;
        }
    }
}
