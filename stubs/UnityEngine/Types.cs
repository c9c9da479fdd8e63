// Stand-in for UnityEngine's value types and services (the engine can't be had here): vectors, colours,
// Mathf, Time and Input as the host's frames set them, and the asset types the code touches.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    /// <summary>Set by EngineLoop.RunFrame.</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        Escape
    }

    /// <summary>GetKeyDown answers true for the key the host pressed, during the next frame only.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => s_pressed.Contains(key);

        public static void PressKey(KeyCode key) => s_pressed.Add(key);

        internal static void EndFrame() => s_pressed.Clear();
    }

    public enum TextAnchor
    {
        MiddleLeft,
        MiddleCenter
    }

    public class Sprite : Object
    {
    }

    public class Font : Object
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public void SetColor(string propertyName, Color color) => _colors[propertyName] = color;

        public Color GetColor(string propertyName) => _colors.TryGetValue(propertyName, out Color color) ? color : Color.black;
    }

    public class Renderer : Component
    {
        /// <summary>
        /// A plain property: reading it returns the assigned Material itself, whereas Unity's
        /// Renderer.material returns a per-renderer copy of the shared material.
        /// </summary>
        public Material material { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    /// <summary>
    /// Here this is a separate component beside the Transform. In Unity, RectTransform derives from
    /// Transform and replaces it on UI objects.
    /// </summary>
    public class RectTransform : Component
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }
}
