// Stand-in for the game engine's immediate-mode GUI: a 1920x1080 screen that records the text drawn each frame; a button returns true in the frame after the host clicked its label.
using System.Collections.Generic;

namespace UnityEngine;

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public class GUIStyle
{
    public int fontSize;
    public TextAnchor alignment;
    public bool richText, wordWrap;

    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize;
        alignment = other.alignment;
        richText = other.richText;
        wordWrap = other.wordWrap;
    }
}

public class GUISkin
{
    public GUIStyle label = new();
}

public static class GUI
{
    static List<string> drawing = new();
    static HashSet<string> clicks = new(), pendingClicks = new();

    public static GUISkin skin { get; } = new();
    public static Color color { get; set; } = Color.white;

    // The texts drawn in the last completed frame.
    public static IReadOnlyList<string> Drawn { get; private set; } = new List<string>();

    // A button with exactly this label returns true during the next frame.
    public static void Click(string label) => pendingClicks.Add(label);

    public static void Label(Rect position, string text) => Draw(text);
    public static void Label(Rect position, string text, GUIStyle style) => Draw(text);
    public static void Box(Rect position, string text) => Draw(text);

    public static bool Button(Rect position, string text)
    {
        Draw(text);
        return clicks.Contains(text);
    }

    static void Draw(string text)
    {
        if (!string.IsNullOrEmpty(text)) drawing.Add(text);
    }

    internal static void NextFrame()
    {
        (clicks, pendingClicks) = (pendingClicks, clicks);
        pendingClicks.Clear();
        drawing = new List<string>();
    }

    internal static void EndFrame()
    {
        Drawn = drawing;
        clicks.Clear();
    }
}
