/*
 * Stand-in for the rest of UnityEngine the mod touches: value types, time, input, screen, camera,
 * textures, random state, logging and the profiler. Not Unity: nothing is drawn, time is a real
 * clock, keys are pressed by the host through Frames.Press, and the heap size comes from the GC.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public static Vector2Int zero { get { return new Vector2Int(0, 0); } }
        public static bool operator ==(Vector2Int a, Vector2Int b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(Vector2Int a, Vector2Int b) { return !(a == b); }
        public bool Equals(Vector2Int other) { return this == other; }
        public override bool Equals(object other) { return other is Vector2Int && this == (Vector2Int)other; }
        public override int GetHashCode() { return x * 7919 + y; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// This is read live on each call, so it changes within a frame. Unity's value stays fixed
        /// for the whole frame.
        /// </summary>
        public static float unscaledTime { get { return (float)Clock.Elapsed.TotalSeconds; } }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed here. Unity reports the current window or screen resolution.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) { return Frames.Down.Contains(key); }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.Parent; t != null; t = t.Parent)
                {
                    Canvas c = t.gameObject.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This returns the first Camera found, whatever its tag. Unity's main is the first enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main { get { return Object.FindFirstObjectByType<Camera>(); } }

        // The stand-in's camera looks straight at the screen: world units are pixels.
        public Vector3 WorldToScreenPoint(Vector3 position) { return position; }
    }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum TextureFormat { RGBA32 = 4 }

    public class Material : Object
    {
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        readonly int _width, _height;
        byte[] _data;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            _width = width;
            _height = height;
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length != _width * _height * 4) throw new ArgumentException("texture data size");
            _data = data;
        }

        public void Apply()
        {
        }
    }

    public static class Random
    {
        public struct State
        {
            internal int Seed;
        }

        static int _seed;

        /// <summary>
        /// Only a seed is kept, with no generator behind it. Unity's state holds the generator's
        /// full internal state.
        /// </summary>
        public static State state
        {
            get { return new State { Seed = _seed }; }
            set { _seed = value.Seed; }
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public class Logger
    {
        public LogType filterLogType { get; set; } = LogType.Log;
    }

    public static class Debug
    {
        public static Logger unityLogger { get; } = new Logger();

        public static void Log(object message) { Send(message, LogType.Log); }

        public static void LogWarning(object message) { Send(message, LogType.Warning); }

        public static void LogError(object message) { Send(message, LogType.Error); }

        /// <summary>
        /// Every message reaches logMessageReceived, whatever unityLogger.filterLogType says.
        /// Unity's logger drops the types its filter excludes.
        /// </summary>
        static void Send(object message, LogType type)
        {
            Application.Raise(message == null ? "Null" : message.ToString(), new StackTrace(2, false).ToString(), type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler != null) handler(condition, stackTrace, type);
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (Object o in Object.Live) if (type.IsInstanceOfType(o)) found.Add(o);
            return found.ToArray();
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// Unity gives the reserved managed heap size; this gives the bytes the GC counts as
        /// allocated.
        /// </summary>
        public static long GetMonoHeapSizeLong() { return GC.GetTotalMemory(false); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; }
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Center = 514 }

    public class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
