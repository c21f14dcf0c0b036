// Stand-in for Unity's engine (not Unity): the headless player. It runs [RuntimeInitializeOnLoadMethod] hooks in
// Unity's phase order around loading the scene, the frame loop at about 60 frames a second of real time, a main-thread
// SynchronizationContext, and typed commands read from standard input, one a line, run between frames:
//   screen                  prints what is shown (through PlayerHooks.Screen), then a line "---"
//   click NAME|TEXT         clicks the first element with that name or text (PlayerHooks.Click)
//   click? NAME|TEXT        the same if there is one now, without waiting (a click that may find nothing)
//   type NAME TEXT          sets a text field's value; TEXT is the rest of the line (PlayerHooks.Type)
//   until TEXT, until !TEXT runs the loop until what screen prints holds TEXT, or no longer holds it
//   key KEYCODE             that key is down for one frame (Input.GetKeyDown, GetKey)
//   tap X Y                 pointer down, then up on the next frame, at screen pixel (X, Y)
//   drag X1 Y1 X2 Y2        pointer down at (X1, Y1), moved over a few frames to (X2, Y2), then up
//   wait SECONDS            runs the loop that long before the next command
//   quit                    quits after the frame
// Pointer positions are Unity screen pixels (origin bottom-left, as Input.mousePosition); the pointer is the mouse, as
// on the Windows player (no touches). click, type and until wait for their element or text, running the loop, up to
// WaitLimit seconds after the command was read; the next command follows in the frame it is there. End of input quits
// once the last command and its wait are done. Errors ("unknown command: ...", "no such element: X", "not shown: TEXT",
// "still shown: TEXT") go to standard output; output is flushed after each command.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine.StandIn
{
    /// <summary>A pointer event of the tap and drag commands: phase 0 down, 1 move, 2 up; position in screen pixels.</summary>
    public struct PointerStep { public Vector2 position; public int phase; }

    /// <summary>Where the other parts of the stand-in plug into the player (register from a module initializer).</summary>
    public static class PlayerHooks
    {
        /// <summary>Run once a frame after Update, coroutines and LateUpdate (schedulers, event systems).</summary>
        public static readonly List<Action> Frame = new List<Action>();
        /// <summary>The screen command prints through these.</summary>
        public static readonly List<Action<TextWriter>> Screen = new List<Action<TextWriter>>();
        /// <summary>click NAME|TEXT: returns true when it handled the click.</summary>
        public static readonly List<Func<string, bool>> Click = new List<Func<string, bool>>();
        /// <summary>type NAME TEXT: returns true when it set the field.</summary>
        public static readonly List<Func<string, string, bool>> Type = new List<Func<string, string, bool>>();
        /// <summary>tap and drag: called at the start of the frame in which Input shows the step.</summary>
        public static readonly List<Action<PointerStep>> Pointer = new List<Action<PointerStep>>();
    }

    /// <summary>The main thread's SynchronizationContext: await and async void continue on the loop, between frames.</summary>
    public sealed class MainThreadContext : SynchronizationContext
    {
        static readonly ConcurrentQueue<(SendOrPostCallback, object)> s_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        internal static int s_MainThread;
        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == s_MainThread;
        public override void Post(SendOrPostCallback d, object state) => s_Queue.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }
        public override SynchronizationContext CreateCopy() => this;
        internal static void Pump()
        {
            int n = s_Queue.Count;
            while (n-- > 0 && s_Queue.TryDequeue(out var item))
            {
                try { item.Item1(item.Item2); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public static class Player
    {
        static readonly BlockingCollection<string> s_Commands = new BlockingCollection<string>();
        static readonly Queue<PointerStep> s_PointerSteps = new Queue<PointerStep>();
        static double s_WaitUntil;
        /// <summary>How long click, type and until wait for what they need, in seconds of real time.</summary>
        const double WaitLimit = 60;
        static string s_Waiting;
        static double s_GiveUp;
        static bool s_InputEnded;
        internal static bool s_Quit;

        /// <summary>The player's entry. <paramref name="loadScene"/> creates the scene's objects: it is called after the
        /// SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen and BeforeSceneLoad hooks, and the
        /// AfterSceneLoad hooks run after its objects' Awake/OnEnable. Returns the exit code when the player quits.</summary>
        public static int Run(Action loadScene)
        {
            MainThreadContext.s_MainThread = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            Time.Begin();
            Screen.ReadArgs(Environment.GetCommandLineArgs());
            var hooks = FindHooks();
            foreach (var phase in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                RunHooks(hooks, phase);
            try { loadScene?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            SceneManagement.SceneManager.RaiseLoaded();
            RunHooks(hooks, RuntimeInitializeLoadType.AfterSceneLoad);
            new Thread(ReadInput) { IsBackground = true, Name = "Player input" }.Start();

            while (!s_Quit)
            {
                double frameStart = Time.realtimeSinceStartupAsDouble;
                Time.NextFrame();
                Input.BeginFrame(s_PointerSteps.Count > 0 ? s_PointerSteps.Dequeue() : (PointerStep?)null);
                try { Loop.Frame(); } catch (Exception e) { Debug.LogException(e); }
                if (s_Quit) break;
                if (s_PointerSteps.Count == 0 && Time.realtimeSinceStartupAsDouble >= s_WaitUntil) NextCommand();
                int fps = Application.targetFrameRate > 0 ? Math.Min(Application.targetFrameRate, 60) : 60;
                double sleep = 1.0 / fps - (Time.realtimeSinceStartupAsDouble - frameStart);
                if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
            }
            Loop.FlushDestroys();
            Application.RunQuit();
            Loop.Shutdown();
            PlayerPrefs.Save();
            Console.Out.Flush();
            return Application.s_ExitCode;
        }

        static List<(MethodInfo m, RuntimeInitializeLoadType t)> FindHooks()
        {
            var list = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            var asm = Assembly.GetEntryAssembly();
            if (asm == null) return list;
            Type[] types;
            try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is RuntimeInitializeOnLoadMethodAttribute a && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                        list.Add((m, a.loadType));
            return list;
        }

        static void RunHooks(List<(MethodInfo m, RuntimeInitializeLoadType t)> hooks, RuntimeInitializeLoadType phase)
        {
            foreach (var (m, t) in hooks)
            {
                if (t != phase) continue;
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        static void ReadInput()
        {
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) s_Commands.Add(line);
            }
            catch (Exception e) { Console.Error.WriteLine("input: " + e.Message); }
            s_InputEnded = true;
        }

        static void NextCommand()
        {
            var line = s_Waiting;
            s_Waiting = null;
            if (line == null)
            {
                if (!s_Commands.TryTake(out line))
                {
                    if (s_InputEnded && s_Commands.Count == 0) Application.Quit();
                    return;
                }
                s_GiveUp = Time.realtimeSinceStartupAsDouble + WaitLimit;
            }
            try { Execute(line.Trim()); }
            catch (Exception e) { Console.Out.WriteLine("error: " + e.Message); }
            Console.Out.Flush();
        }

        /// <summary>What the command needs is not there: it runs again next frame, until WaitLimit has passed.</summary>
        static void NotThere(string line, string error)
        {
            if (Time.realtimeSinceStartupAsDouble < s_GiveUp) s_Waiting = line;
            else Console.Out.WriteLine(error);
        }

        static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        static void Execute(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return;
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string arg = line.Substring(parts[0].Length).Trim();
            switch (parts[0].ToLowerInvariant())
            {
                case "screen":
                    foreach (var s in PlayerHooks.Screen.ToArray()) s(Console.Out);
                    Console.Out.WriteLine("---");
                    break;
                case "click":
                    if (!PlayerHooks.Click.ToArray().Any(c => c(arg))) NotThere(line, "no such element: " + arg);
                    break;
                case "click?":
                    if (!PlayerHooks.Click.ToArray().Any(c => c(arg))) Console.Out.WriteLine("no such element: " + arg);
                    break;
                case "type":
                    {
                        string name = parts.Length > 1 ? parts[1] : "";
                        int at = line.IndexOf(name, parts[0].Length, StringComparison.Ordinal) + name.Length;
                        string text = at < line.Length ? line.Substring(at).TrimStart(' ', '\t') : "";
                        if (!PlayerHooks.Type.ToArray().Any(t => t(name, text))) NotThere(line, "no such element: " + name);
                        break;
                    }
                case "key":
                    if (Enum.TryParse<KeyCode>(arg, true, out var key)) Input.PressKey(key);
                    else Console.Out.WriteLine("unknown key: " + arg);
                    break;
                case "tap":
                    {
                        var p = new Vector2(F(parts[1]), F(parts[2]));
                        s_PointerSteps.Enqueue(new PointerStep { position = p, phase = 0 });
                        s_PointerSteps.Enqueue(new PointerStep { position = p, phase = 2 });
                        break;
                    }
                case "drag":
                    {
                        Vector2 a = new Vector2(F(parts[1]), F(parts[2])), b = new Vector2(F(parts[3]), F(parts[4]));
                        const int moves = 6;
                        s_PointerSteps.Enqueue(new PointerStep { position = a, phase = 0 });
                        for (int i = 1; i <= moves; i++) s_PointerSteps.Enqueue(new PointerStep { position = Vector2.Lerp(a, b, i / (float)moves), phase = 1 });
                        s_PointerSteps.Enqueue(new PointerStep { position = b, phase = 2 });
                        break;
                    }
                case "until":
                    {
                        bool gone = arg.StartsWith("!");
                        string text = gone ? arg.Substring(1) : arg;
                        var shown = new StringWriter();
                        foreach (var s in PlayerHooks.Screen.ToArray()) s(shown);
                        if (shown.ToString().Contains(text) == gone) NotThere(line, (gone ? "still shown: " : "not shown: ") + text);
                        break;
                    }
                case "wait":
                    s_WaitUntil = Time.realtimeSinceStartupAsDouble + F(parts[1]);
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    Console.Out.WriteLine("unknown command: " + line);
                    break;
            }
        }
    }
}
