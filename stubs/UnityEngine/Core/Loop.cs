// Stand-in for the engine's player loop (engine not available here): the host steps frames of
// fixed length; each runs FixedUpdate, Update, the coroutines, LateUpdate and the queued destroys.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each Frame runs one fixed step, then one frame of FrameTime. The fixed step sends
    /// FixedUpdate, raises fixedStep and runs fixed-phase coroutines. The frame sends Update,
    /// raises frameStep, runs update-phase coroutines, sends LateUpdate, runs end-of-frame
    /// coroutines and then due destroys. A behaviour gets Start just before its first message of
    /// either phase. Time is counted up by fixed amounts, not read from a clock.
    /// </summary>
    public static class StandInLoop
    {
        public enum Phase { Start, Fixed, Update, EndOfFrame }

        public const float FrameTime = 1f / 60f;
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        public static bool quitRequested;
        // stand-in systems that move things each physics step (rigidbodies, projectiles, orbs...)
        public static event Action fixedStep;
        public static event Action frameStep;

        internal static void Register(MonoBehaviour b) => behaviours.Add(b);
        internal static void QueueDestroy(Object obj, float delay) => pendingDestroy.Add((obj, Time.time + delay));

        // Runs frames until the given time has passed, or until Application.Quit.
        public static void Run(float seconds)
        {
            float end = Time.time + seconds - FrameTime * 0.5f;
            while (Time.time < end && !quitRequested) Frame();
        }

        public static void Frame()
        {
            Time.frameCount++;
            Time.fixedTime += Time.fixedDeltaTime;
            Time.inFixed = true;
            Each(Phase.Fixed, "FixedUpdate");
            fixedStep?.Invoke();
            RunCoroutines(Phase.Fixed);
            Time.inFixed = false;
            Time.time += FrameTime;
            Time.unscaledTime += FrameTime;
            Time.realtimeSinceStartup += FrameTime;
            Each(Phase.Update, "Update");
            frameStep?.Invoke();
            RunCoroutines(Phase.Update);
            Each(Phase.Update, "LateUpdate");
            RunCoroutines(Phase.EndOfFrame);
            DestroyPending();
        }

        private static void Each(Phase phase, string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.destroyed || !b.isActiveAndEnabled) continue;
                if (!b.started)
                {
                    b.started = true;
                    b.Message("Start");
                    if (b.destroyed || !b.isActiveAndEnabled) continue;
                }
                b.Message(message);
            }
            behaviours.RemoveAll(b => b.destroyed);
        }

        private static void RunCoroutines(Phase phase)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                foreach (Coroutine c in b.coroutines.ToArray())
                    if (!b.destroyed) c.Advance(phase);
        }

        public static void DestroyPending()
        {
            foreach (var entry in pendingDestroy.ToArray())
            {
                if (entry.at > Time.time + 1e-4f) continue;
                pendingDestroy.Remove(entry);
                if (entry.obj) entry.obj.DestroyNow();
            }
        }

        // What a scene change does: every root object not marked DontDestroyOnLoad goes.
        public static void DestroySceneObjects()
        {
            foreach (GameObject go in GameObject.all.ToArray())
                if (go && !go.isAsset && !go.transform.parent && !go.persistent) go.DestroyNow();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Unity's default fixed step is 0.02 seconds and may run several times or not at all in a
        /// frame; here every frame runs exactly one fixed step whatever this value is, and
        /// fixedTime grows by it.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = StandInLoop.FrameTime;
        /// <summary>
        /// Only stored: nothing here reads timeScale, so unlike in Unity it slows neither Time.time
        /// nor deltaTime.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        internal static bool inFixed;
        public static float deltaTime => inFixed ? fixedDeltaTime : StandInLoop.FrameTime;
        public static float unscaledDeltaTime => StandInLoop.FrameTime;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    // A running coroutine: a stack of enumerators, resumed by the loop when what it waits for is met.
    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private Func<StandInLoop.Phase, bool> ready;
        internal bool done;
        internal IEnumerator Root { get; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            Root = routine;
            stack.Push(routine);
        }

        internal void Advance(StandInLoop.Phase phase)
        {
            if (done || ready != null && !ready(phase)) return;
            ready = null;
            while (!done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; stack.Clear(); }
                if (!more)
                {
                    if (stack.Count > 0) stack.Pop();
                    continue;
                }
                if (Wait(top.Current, phase)) return;
            }
            done = true;
            owner.coroutines.Remove(this);
        }

        // True when the coroutine must wait; nested enumerators are pushed and run at once.
        private bool Wait(object current, StandInLoop.Phase phase)
        {
            int frame = Time.frameCount;
            switch (current)
            {
                case WaitForSeconds w:
                    float until = Time.time + w.seconds;
                    ready = p => p == StandInLoop.Phase.Update && Time.time >= until - 1e-4f;
                    return true;
                case WaitForEndOfFrame _:
                    ready = p => p == StandInLoop.Phase.EndOfFrame;
                    return true;
                case WaitForFixedUpdate _:
                    ready = p => p == StandInLoop.Phase.Fixed && Time.frameCount > frame;
                    return true;
                case Coroutine c:
                    ready = p => c.done;
                    return true;
                case CustomYieldInstruction y:
                    ready = p => p == StandInLoop.Phase.Update && !y.keepWaiting;
                    return true;
                case IEnumerator nested:
                    stack.Push(nested);
                    return false;
                default:
                    ready = p => p == StandInLoop.Phase.Update && Time.frameCount > frame;
                    return true;
            }
        }
    }

    /// <summary>
    /// This stub returns fixed values: isPlaying is always true, and version and platform are
    /// constants. Quit only sets the flag that stops Run, where Unity's player would exit.
    /// </summary>
    public static class Application
    {
        public static bool isPlaying => true;
        public static string version => "1.0";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string dataPath => System.AppDomain.CurrentDomain.BaseDirectory;
        public static string persistentDataPath => System.AppDomain.CurrentDomain.BaseDirectory;
        public static int targetFrameRate { get; set; } = 60;
        public static bool runInBackground { get; set; }
        public static void Quit() => StandInLoop.quitRequested = true;
    }
    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
    }
}
