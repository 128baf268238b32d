// Stand-in for the engine (UnityEngine): only what the plug-in and the game stand-in call.
// The host program sets which keys are held in a frame; Debug.Log prints a line.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Input
    {
        public static readonly HashSet<KeyCode> held = new();

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKey(string name) => held.Contains(KeyFromName(name));

        /// <summary>"3" names Alpha3; a letter or a KeyCode name is taken whatever its case. Throws on an unknown name.</summary>
        public static KeyCode KeyFromName(string name)
        {
            if (name.Length == 1 && char.IsDigit(name[0]))
            {
                name = "Alpha" + name;
            }
            return Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().First(k => k.ToString().Equals(name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Random
    {
        static readonly System.Random random = new();

        public static float value => (float)random.NextDouble();
    }

    public record struct Color(float r, float g, float b);

    public record struct Vector2(float x, float y);
}
