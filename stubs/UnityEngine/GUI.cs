// Stand-in for Unity's immediate-mode GUI: each frame's calls are recorded with their screen
// rectangles (after GUI.matrix). A frame with a click, typed text or Backspace first runs an input
// pass, where they reach the controls under the click or with the focus, then the drawing pass.
// Written from the project's callers.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            focused = other.focused.Copy();
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle toggle = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
        public GUIStyle textArea = new GUIStyle();
    }

    public class GUIContent
    {
        public string text;
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent();
    }

    public static class GUI
    {
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white;
        public static Color contentColor = Color.white;
        public static Color backgroundColor = Color.white;
        public static bool enabled = true;
        public static GUISkin skin = new GUISkin();

        internal static List<string> lastFrame = new List<string>();
        private static List<string> drawn = new List<string>();
        /// <summary>
        /// This frame's click, in pixels from the top-left corner, and whether a control took it.
        /// </summary>
        internal static Vector2? click;
        private static bool clickUsed;
        internal static string typed = "";
        internal static int backspaces;
        private static string focusKey;
        private static string focusName = "";
        private static string nextName;
        private static int caller;
        private static int controlIndex;

        internal static string Escape(string text) => (text ?? "").Replace("\n", "\\n");

        /// <summary>
        /// Each script's OnGUI starts from the default state; its unnamed keyboard controls are
        /// told apart by their order in the call, as control ids are.
        /// </summary>
        internal static void ResetState(object owner)
        {
            matrix = Matrix4x4.identity;
            color = contentColor = backgroundColor = Color.white;
            enabled = true;
            nextName = null;
            caller = owner.GetHashCode();
            controlIndex = 0;
        }

        internal static bool HasInput => click.HasValue || typed.Length > 0 || backspaces > 0;

        /// <summary>
        /// Ends the input pass, which draws nothing: a click that no control took clears the
        /// keyboard focus.
        /// </summary>
        internal static void EndInput()
        {
            if (click.HasValue && !clickUsed)
            {
                FocusControl(null);
            }
            click = null;
            clickUsed = false;
            typed = "";
            backspaces = 0;
            drawn.Clear();
        }

        internal static void EndFrame()
        {
            lastFrame = drawn;
            drawn = new List<string>();
        }

        private static Rect ToScreen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint(new Vector3(r.x, r.y, 0f));
            Vector3 b = matrix.MultiplyPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            return new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
        }

        private static void Record(string kind, string text, Rect screen, string state = "")
        {
            drawn.Add($"{kind} \"{Escape(text)}\" [{screen.x:F0},{screen.y:F0} {screen.width:F0}x{screen.height:F0}]{state}");
            nextName = null;
        }

        private static bool TakeClick(Rect screen)
        {
            if (enabled && click.HasValue && !clickUsed && screen.Contains(click.Value))
            {
                clickUsed = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The style is ignored and nothing is rendered: each call only records its kind, text and
        /// screen rectangle. Unity draws the content with the style it is given.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", text, ToScreen(position));
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", content.text, ToScreen(position));
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text, ToScreen(position));
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", content.text, ToScreen(position));
        public static void DrawTexture(Rect position, Texture image) => Record("Texture", "", ToScreen(position));

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), null);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        /// <summary>
        /// The click counts only in the input pass of the frame it arrives in, so the drawing pass
        /// of that frame returns false. Unity's button instead returns true when the mouse is
        /// released over it after being pressed there.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Rect screen = ToScreen(position);
            Record("Button", content.text, screen, enabled ? "" : " disabled");
            return TakeClick(screen);
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            Rect screen = ToScreen(position);
            bool result = TakeClick(screen) ? !value : value;
            Record("Toggle", text, screen, result ? " on" : " off");
            return result;
        }

        public static string TextField(Rect position, string text, GUIStyle style) => Field("TextField", position, text, -1, false);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Field("TextField", position, text, maxLength, false);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => Field("TextArea", position, text, maxLength, false);
        /// <summary>
        /// The maskChar argument is ignored: the field is recorded with '*' for each character,
        /// whereas Unity shows the given mask character.
        /// </summary>
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) => Field("PasswordField", position, password, maxLength, true);

        /// <summary>
        /// A click inside focuses the field; the focused field takes this frame's typing.
        /// </summary>
        private static string Field(string kind, Rect position, string text, int maxLength, bool masked)
        {
            Rect screen = ToScreen(position);
            string key = nextName ?? $"{caller}#{controlIndex}";
            controlIndex++;
            if (TakeClick(screen))
            {
                focusKey = key;
                focusName = nextName ?? "";
            }
            text ??= "";
            bool focused = enabled && focusKey == key;
            if (focused)
            {
                // This stub keeps no cursor, so typing always goes to the end and each Backspace
                // removes the last character. In Unity both act at the cursor position.
                text += typed;
                typed = "";
                for (; backspaces > 0 && text.Length > 0; backspaces--)
                {
                    text = text.Substring(0, text.Length - 1);
                }
                if (maxLength >= 0 && text.Length > maxLength)
                {
                    text = text.Substring(0, maxLength);
                }
            }
            Record(kind, masked ? new string('*', text.Length) : text, screen, focused ? " focused" : "");
            return text;
        }

        public static void SetNextControlName(string name) => nextName = name;
        public static string GetNameOfFocusedControl() => focusName;

        public static void FocusControl(string name)
        {
            focusKey = name;
            focusName = name ?? "";
        }
    }
}
