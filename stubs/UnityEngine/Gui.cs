// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIStyle, GUISkin; Unity is not on this machine). Nothing is
// drawn: each frame's OnGUI is recorded into UnityEngine.StandIn.Host.LastGui (text and rect of each label, button,
// field and toggle), a click of the player lands on the first enabled control under it, and typed text goes to the
// focused text field.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState { textColor = Color.white };
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
        }

        public static GUIStyle none { get; } = new GUIStyle();
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = new GUISkin();

        internal static string typed = "";
        internal static float scrolled;
        static List<GuiItem> items;
        static Vector2? pressAt;                              // left button held since this point
        static (Vector2 down, Vector2 up)? pending, click;    // a finished click waiting for / used by this OnGUI
        static string typing = "";
        static float wheel;
        static int fieldIndex, focus = -1;
        static bool clickedField, clickTaken;
        static readonly Stack<(Vector2 offset, Rect? clip)> views = new Stack<(Vector2, Rect?)>();

        internal static void MouseEvent(bool down, Vector2 at)
        {
            if (down) pressAt = at;
            else if (pressAt.HasValue) { pending = (pressAt.Value, at); pressAt = null; }
        }

        /// <summary>Input waits for OnGUI: Unity then calls OnGUI for the event before the repaint.</summary>
        internal static bool HasEvent => pending.HasValue || typed.Length > 0 || scrolled != 0f;

        internal static void BeginFrame()
        {
            items = new List<GuiItem>();
            click = pending;
            pending = null;
            typing = typed;
            typed = "";
            wheel = scrolled;
            scrolled = 0f;
            fieldIndex = 0;
            clickedField = clickTaken = false;
            views.Clear();
            color = Color.white;
            enabled = true;
        }

        internal static List<GuiItem> EndFrame()
        {
            // A click on anything but a text field takes the focus away.
            if (!clickedField && (click.HasValue || clickTaken)) focus = -1;
            List<GuiItem> done = items;
            items = null;
            click = null;
            return done;
        }

        static Vector2 Offset => views.Count > 0 ? views.Peek().offset : Vector2.zero;
        static Rect? Clip => views.Count > 0 ? views.Peek().clip : null;

        static bool Inside(Rect r, Vector2 p) => p.x >= r.x && p.x < r.xMax && p.y >= r.y && p.y < r.yMax;
        static bool Overlaps(Rect a, Rect b) => a.x < b.xMax && b.x < a.xMax && a.y < b.yMax && b.y < a.yMax;

        // Records the control (if it is inside the visible part of any scroll view) and returns its screen rect.
        static Rect Add(string kind, Rect r, string text)
        {
            Vector2 o = Offset;
            var sr = new Rect(r.x + o.x, r.y + o.y, r.width, r.height);
            if (items != null && (Clip == null || Overlaps(sr, Clip.Value)))
                items.Add(new GuiItem { kind = kind, text = text, rect = sr });
            return sr;
        }

        // True once, for the first enabled control that both the press and the release of this frame's click hit.
        static bool Clicked(Rect sr)
        {
            if (items == null || !enabled || !click.HasValue) return false;
            var (down, up) = click.Value;
            if (!Inside(sr, down) || !Inside(sr, up)) return false;
            if (Clip != null && (!Inside(Clip.Value, down) || !Inside(Clip.Value, up))) return false;
            click = null;
            clickTaken = true;
            return true;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Add("label", position, text);

        public static void DrawTexture(Rect position, Texture image) { }

        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(Add("button", position, text));

        public static bool Toggle(Rect position, bool value, string text) => Clicked(Add("toggle", position, text)) ? !value : value;

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            text = Field(position, text, maxLength, out Rect sr);
            Add("field", position, text);
            return text;
        }

        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style)
        {
            password = Field(position, password, maxLength, out Rect sr);
            Add("field", position, new string(maskChar, password.Length));
            return password;
        }

        static string Field(Rect position, string text, int maxLength, out Rect sr)
        {
            int index = fieldIndex++;
            Vector2 o = Offset;
            sr = new Rect(position.x + o.x, position.y + o.y, position.width, position.height);
            if (Clicked(sr)) { focus = index; clickedField = true; }
            if (focus == index && items != null && typing.Length > 0 && enabled)
            {
                text = (text ?? "") + typing;
                if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
                typing = "";
            }
            return text ?? "";
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Vector2 o = Offset;
            var sr = new Rect(position.x + o.x, position.y + o.y, position.width, position.height);
            if (wheel != 0f && Inside(sr, Input.guiMouse))
            {
                // Unity scrolls 20 px per unit of the GUI wheel delta, which is -3 per notch of Input.mouseScrollDelta.
                scrollPosition.y -= wheel * 60f;
                wheel = 0f;
            }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            Rect clip = sr;
            if (Clip != null)
            {
                Rect c = Clip.Value;
                float x = Mathf.Max(c.x, sr.x), y = Mathf.Max(c.y, sr.y);
                clip = new Rect(x, y, Mathf.Max(0f, Mathf.Min(c.xMax, sr.xMax) - x), Mathf.Max(0f, Mathf.Min(c.yMax, sr.yMax) - y));
            }
            views.Push((new Vector2(sr.x - viewRect.x - scrollPosition.x, sr.y - viewRect.y - scrollPosition.y), clip));
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (views.Count > 0) views.Pop();
        }
    }
}
