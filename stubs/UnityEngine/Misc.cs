// Stand-in for the rest of UnityEngine that src uses: Input (keys pressed from the example), Debug, Application, Screen, GUI (a label is printed once when it changes), audio, renderers, RectTransform.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new(), Held = new();
        /// <summary>The person presses a key: it reads as down for the next frame.</summary>
        public static void Press(KeyCode k) { Down.Add(k); }
        public static void Hold(KeyCode k, bool held) { if (held) Held.Add(k); else Held.Remove(k); }
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetKey(KeyCode k) => Down.Contains(k) || Held.Contains(k);
        /// <summary>
        /// Unlike Unity, which reports true on the frame a key is released, this stub always gives
        /// false, so code that waits for a key release never sees one.
        /// </summary>
        public static bool GetKeyUp(KeyCode k) => false;
        internal static void EndFrame() => Down.Clear();
    }

    public static class Debug
    {
        public static Action<string> Sink = Console.WriteLine;
        public static void Log(object o) => Sink($"[Unity] {o}");
        public static void LogWarning(object o) => Sink($"[Unity warning] {o}");
        public static void LogError(object o) => Sink($"[Unity error] {o}");
        public static void LogException(Exception e) => Sink($"[Unity exception] {e}");
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float t = 0) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float t = 0) { }
    }

    public static class Application
    {
        /// <summary>The game's data folder; set UNITY_PERSISTENT_DATA to place it.</summary>
        public static string persistentDataPath =
            Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA") ?? Path.Combine(Path.GetTempPath(), "standin-game-data");
        /// <summary>
        /// In this stub the data path is the same folder as persistentDataPath, while in Unity the
        /// two are different folders.
        /// </summary>
        public static string dataPath => persistentDataPath;
        public static bool isPlaying => true;
        public static string version => "0.0.0";
        public static void Quit() { }
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyle
    {
        public TextAnchor alignment; public int fontSize; public bool wordWrap; public FontStyle fontStyle; public bool richText;
        public GUIStyle() { }
        /// <summary>
        /// This copy takes only alignment, fontSize and wordWrap and leaves fontStyle and richText
        /// at their defaults, whereas Unity's copy constructor copies every setting of the style.
        /// </summary>
        public GUIStyle(GUIStyle other) { if (other != null) { alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap; } }
    }
    public class GUISkin { public GUIStyle label = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle(); }

    /// <summary>The on-screen GUI: what is drawn in a frame is printed once, when it differs from the last frame's text.</summary>
    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;
        private static string _last, _frame;
        private static int _frameNo = -1;
        public static void Label(Rect r, string text) => Label(r, text, skin.label);
        public static void Label(Rect r, string text, GUIStyle style)
        {
            if (_frameNo != Time.frameCount) { _frameNo = Time.frameCount; _frame = null; }
            if (_frame == text) return;
            _frame = text;
            if (text != _last) { _last = text; Debug.Sink($"[screen] {text}"); }
        }
        /// <summary>Called by the frame loop's end: nothing drawn this frame clears the screen.</summary>
        public static void EndFrame() { if (_frameNo != Time.frameCount) _last = null; }
    }

    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    public class AudioClip : Object { public float length; }
    public class AudioSource : Behaviour
    {
        public float pitch = 1f, volume = 1f, spatialBlend, minDistance = 1, maxDistance = 500;
        public bool loop, playOnAwake, mute;
        public AudioClip clip;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying => playingUntil > Time.time;
        internal float playingUntil;
        public void Play() { playingUntil = Time.time + (clip != null ? clip.length : 1f); }
        public void Stop() { playingUntil = 0; }
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            // A playing source reads as a little energy in the low bands (speech), a silent one as nothing.
            for (int i = 0; i < samples.Length; i++) samples[i] = isPlaying && i < 64 ? 0.02f : 0f;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>The size of the drawn thing, local to its transform.</summary>
        public Vector3 size = Vector3.one;
        public Bounds bounds => new Bounds(transform.position, Vector3.Scale(size, BoxCollider.Abs(transform.lossyScale)));
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public static Camera main;
        public float fieldOfView = 70f, aspect = 16f / 9f;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 30), anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// The rect here comes only from sizeDelta and pivot, with the anchors ignored. In Unity,
        /// stretched anchors make the size depend on the parent. For example, a 100 by 30 size with
        /// a centred pivot gives x -50, y -15.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object { }
    public class AudioMixer : UnityEngine.Object { }
}
