// Stand-in for the Unity engine's runtime (Application, RuntimePlatform, LogType, Debug, Time,
// Screen, GUI) and a plain frame loop in place of the engine's player: the members that src/
// calls, with the console as the screen.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        WindowsPlayer,
        LinuxPlayer
    }

    public enum LogType
    {
        Error,
        Log,
        Exception
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        public static RuntimePlatform platform
        {
            get
            {
                // Any system other than macOS or Windows reports LinuxPlayer, and OSXEditor is
                // never returned, whereas Unity reports the platform it runs on, editor included.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return RuntimePlatform.OSXPlayer;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return RuntimePlatform.WindowsPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        public static void Quit()
        {
            // Unlike Unity's Quit, this ends nothing itself: it sets a flag that FrameLoop.Run
            // checks before each frame, and Run clears it once shutdown is done.
            FrameLoop.quitRequested = true;
        }

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    /// <summary>Prints each message and raises Application.logMessageReceived with its stack trace.</summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Write(LogType.Log, Convert.ToString(message), new StackTrace(1, true).ToString());
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, Convert.ToString(message), new StackTrace(1, true).ToString());
        }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        }

        static void Write(LogType type, string message, string stackTrace)
        {
            Console.WriteLine(type == LogType.Log ? message : type + ": " + message);
            Application.Raise(message, stackTrace, type);
        }
    }

    public static class Time
    {
        /// <summary>
        /// The clock starts when Time is first used, not when the application starts as in Unity.
        /// </summary>
        static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup
        {
            get { return (float)s_clock.Elapsed.TotalSeconds; }
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1024;
        public static int height { get; private set; } = 768;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class GUI
    {
        static string s_shown;

        /// <summary>Prints the label with its position whenever either changes.</summary>
        public static void Label(Rect position, string text)
        {
            string shown = "[GUI.Label " + position.x + "," + position.y + "] " + text;
            // Unity draws a label on every OnGUI call, while this prints it only when the text or
            // position differs from the last label printed, and ignores width and height.
            if (shown != s_shown)
            {
                s_shown = shown;
                Console.WriteLine(shown);
            }
        }
    }

    /// <summary>
    /// The engine's player loop: every GameObject made is in the one scene. About 60 frames a
    /// second, each runs the host's callback, then Start on each enabled behaviour's first frame,
    /// then Update and OnGUI on each enabled behaviour, until Application.Quit. Then
    /// OnApplicationQuit, OnDisable and OnDestroy run, and the scene is emptied.
    /// </summary>
    public static class FrameLoop
    {
        const int FrameMilliseconds = 16;
        static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static volatile bool quitRequested;

        internal static void Register(GameObject gameObject)
        {
            lock (s_objects)
                s_objects.Add(gameObject);
        }

        /// <summary>Calls the component's method of that name, if it has one; what it throws is logged.</summary>
        internal static void Send(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                try
                {
                    method.Invoke(component, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
                return;
            }
        }

        static List<Behaviour> Behaviours(bool enabledOnly)
        {
            List<Behaviour> behaviours = new List<Behaviour>();
            lock (s_objects)
            {
                foreach (GameObject gameObject in s_objects)
                {
                    foreach (Component component in gameObject.components)
                    {
                        if (component is Behaviour behaviour && (behaviour.enabled || !enabledOnly))
                            behaviours.Add(behaviour);
                    }
                }
            }
            return behaviours;
        }

        public static void Run(Action everyFrame)
        {
            HashSet<Behaviour> started = new HashSet<Behaviour>();
            while (!quitRequested)
            {
                Stopwatch frame = Stopwatch.StartNew();
                try
                {
                    everyFrame?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                // No Awake or OnEnable is ever sent, unlike Unity's player loop.
                List<Behaviour> behaviours = Behaviours(true);
                foreach (Behaviour behaviour in behaviours)
                {
                    if (started.Add(behaviour))
                        Send(behaviour, "Start");
                }
                foreach (string message in new[] { "Update", "OnGUI" })
                {
                    foreach (Behaviour behaviour in behaviours)
                        Send(behaviour, message);
                }
                long wait = FrameMilliseconds - frame.ElapsedMilliseconds;
                if (wait > 0)
                    System.Threading.Thread.Sleep((int)wait);
            }

            foreach (Behaviour behaviour in Behaviours(false))
                Send(behaviour, "OnApplicationQuit");
            foreach (Behaviour behaviour in Behaviours(true))
                Send(behaviour, "OnDisable");
            foreach (Behaviour behaviour in Behaviours(false))
                Send(behaviour, "OnDestroy");
            lock (s_objects)
                s_objects.Clear();
            quitRequested = false;
        }
    }
}
