// Stand-in for the Unity engine's immediate-mode GUI (UnityEngine): nothing is drawn. Every text a script draws
// is recorded in GUI.Drawn, in draw order, for the host to read; the engine clears it before each OnGUI pass.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyle { }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; } = new GUIStyle();
    }

    public static class GUI
    {
        // Host hook: the texts drawn by GUI.Box and GUILayout.Label this frame, in order.
        public static readonly List<string> Drawn = new();

        static GUISkin current;
        static GUI() => Engine.Resetting += () => { Drawn.Clear(); current = null; };

        // The default skin is made on first use, and again after an engine reset destroyed it.
        public static GUISkin skin { get { if (!current) current = ScriptableObject.CreateInstance<GUISkin>(); return current; } }

        public static void Box(Rect position, string text) => Drawn.Add(text);
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void Label(string text) => GUI.Drawn.Add(text);
        public static void Space(float pixels) { }
    }
}
