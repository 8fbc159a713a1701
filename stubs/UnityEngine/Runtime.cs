// Stand-in for Unity (UnityEngine): Time, Debug, Application, coroutine yield types, DefaultExecutionOrderAttribute.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // Simulated clocks advanced by Engine.RunFrame (see Engine.cs).
    public static class Time
    {
        internal static double t, ut, rtBase;   // rtBase: real time run before the last Engine.Reset (it is time since startup)
        internal static float dt = Engine.Step;
        internal static int frame;
        public static float time => (float)t;
        public static float deltaTime => dt;
        /// <summary>
        /// Read-only here and multiplied by timeScale, falling back to the plain step when
        /// timeScale is zero or negative; Unity's fixedDeltaTime is a settable value that timeScale
        /// does not change.
        /// </summary>
        public static float fixedDeltaTime => timeScale > 0f ? Engine.Step * timeScale : Engine.Step;
        public static float unscaledTime => (float)ut;
        public static float realtimeSinceStartup => (float)(rtBase + ut);
        public static float timeScale { get; set; } = 1f;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    public static class Application
    {
        public static void Quit() => Engine.Quit();
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal int kind, frame;   // kind: 0 next frame, 1 fixed step, 2 scaled time, 3 unscaled time
        internal double until;
        internal bool done;
        internal Coroutine() { }
    }

    public sealed class WaitForFixedUpdate { }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForSecondsRealtime
    {
        public float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
    }
}
