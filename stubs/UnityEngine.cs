// Stand-in for the engine (namespace UnityEngine), which can't be had here: a plain stand-in with only the members
// the mod calls. Time does not run by itself: the host sets it each frame.
using System;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color yellow => new Color(1f, 1f, 0f);
        public static Color cyan => new Color(0f, 1f, 1f);
        public static Color magenta => new Color(1f, 0f, 1f);
    }

    public static class Time
    {
        /// <summary>
        /// Seconds since the start, set by the host.
        /// </summary>
        public static float unscaledTime { get; set; }

        /// <summary>
        /// Seconds since the start, set by the host.
        /// </summary>
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Mathf
    {
        /// <summary>
        /// Equal within a millionth of the larger magnitude (of 1 near zero).
        /// </summary>
        public static bool Approximately(float a, float b)
        {
            return Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
        }

        public static float Clamp(float value, float min, float max)
        {
            return Math.Min(Math.Max(value, min), max);
        }
    }
}
