// Stands in for the Unity engine: vectors, time, keyboard input and the frame loop, written from
// what the plug-in, the game stand-in and the host call. It is not the engine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; }
        public static float timeScale { get; } = 1f;
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double lastFrame;

        internal static void Advance(float? step)
        {
            double now = clock.Elapsed.TotalSeconds;
            deltaTime = step ?? (float)(now - lastFrame);
            lastFrame = now;
            realtimeSinceStartup += deltaTime;
        }
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Space, Return, Escape, Tab
    }

    public static class Input
    {
        /// <summary>Keys pressed for the current frame; a pressed key also counts as held.</summary>
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        public static void Press(KeyCode key) => pressed.Add(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetKey(KeyCode key) => pressed.Contains(key);
        internal static void EndFrame() => pressed.Clear();
    }

    /// <summary>The engine's frame loop, which the host drives.</summary>
    public static class Engine
    {
        /// <summary>
        /// Advances the clock (by the real time passed, or by step), runs Update on every live,
        /// enabled behaviour in creation order, then forgets the keys pressed for the frame.
        /// </summary>
        public static void Frame(float? step = null)
        {
            Time.Advance(step);
            foreach (var behaviour in Object.live.OfType<MonoBehaviour>().ToArray())
                if (behaviour && behaviour.awake && behaviour.isActiveAndEnabled)
                    Call(behaviour, "Update");
            Input.EndFrame();
        }

        /// <summary>Destroys every object, as leaving the game does.</summary>
        public static void Clear()
        {
            foreach (var gameObject in Object.live.OfType<GameObject>().Where(value => value.parent == null).ToArray())
                Object.Destroy(gameObject);
        }

        internal static void Call(MonoBehaviour behaviour, string message)
        {
            var method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException error) { Console.WriteLine("[Error  : Unity] " + error.InnerException); }
        }
    }
}
