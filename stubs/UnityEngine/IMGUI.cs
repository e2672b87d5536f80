// Stand-in for Unity's immediate-mode GUI, fonts and textures. Nothing is rendered: each label,
// button, toggle and slider is recorded as text through UnityHost, and clicks that the host queued
// by text are returned as Unity returns a click.
namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) => new Font { name = fontNames[0] };
    }

    public class Texture2D : Object
    {
        private Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();

        public void Apply()
        {
            // No GPU copy to upload.
        }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>
        /// Copies font, size, style, wrap and padding only; Unity's copy also carries the normal,
        /// hover and other state styles, which start empty here.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            padding = other.padding;
        }

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState onNormal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState onHover { get; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle window { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle toggle { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            // Runs the window function at once and returns the rectangle unchanged, whereas Unity
            // returns the moved rectangle after a drag.
            func(id);
            return clientRect;
        }

        public static void DrawTexture(Rect position, Texture2D image)
        {
        }

        public static void DragWindow(Rect position)
        {
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => UnityHost.BeginRow();
        public static void EndHorizontal() => UnityHost.EndRow();

        public static void FlexibleSpace()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => UnityHost.Draw(text);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            UnityHost.Draw("[" + text + "]");
            return UnityHost.TakeClick(text);
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            UnityHost.Draw((value ? "[x] " : "[ ] ") + text.Trim());
            return UnityHost.TakeClick(text) ? !value : value;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            UnityHost.Draw("<" + value + ">");
            return Mathf.Clamp(UnityHost.TakeSlider(value), leftValue, rightValue);
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => new Rect(0f, 0f, width, height);
    }
}
