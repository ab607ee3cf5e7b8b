// Stand-in for Unity's immediate-mode GUI (UnityEngine): it draws nothing, but records in EngineLoop each
// texture, label and button with its rect on the screen, and hands mouse events to the code as Unity does.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public struct DrawnTexture
    {
        public Texture Texture;
        public Rect Rect;
        public Rect TexCoords;
        public Color Color;
    }

    public struct DrawnText
    {
        public string Text;
        public Rect Rect;
        public bool IsButton;
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        ScrollWheel = 6,
        Repaint = 7,
        Used = 12,
    }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }

        public void Use() => type = EventType.Used;
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic,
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
        /// Copies only font size, style and padding. Unity's copy constructor copies every
        /// property, including the normal, hover and active states.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            padding = other.padding;
        }

        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState active { get; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
    }

    public class GUISkin
    {
        public GUIStyle button { get; } = new GUIStyle();
    }

    public class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public class GUILayoutOption
    {
        internal float? Width, Height;
    }

    public static class GUI
    {
        private static readonly Stack<Vector2> _groups = new Stack<Vector2>();

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        internal static Vector2 Offset => _groups.Aggregate(Vector2.zero, (sum, p) => sum + p);

        internal static void BeginPass()
        {
            _groups.Clear();
            color = Color.white;
            matrix = Matrix4x4.identity;
        }

        public static void BeginGroup(Rect position)
        {
            _groups.Push(position.position);
            // Shifts the mouse position but clips nothing, unlike Unity, which clips drawing to
            // the group.
            Event.current.mousePosition -= position.position;
        }

        public static void EndGroup() => Event.current.mousePosition += _groups.Pop();

        public static void DrawTexture(Rect position, Texture image) => DrawTextureWithTexCoords(position, image, new Rect(0f, 0f, 1f, 1f));

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) =>
            EngineLoop.Textures.Add(new DrawnTexture { Texture = image, Rect = ToScreen(position), TexCoords = texCoords, Color = color });

        public static void Label(Rect position, string text) =>
            EngineLoop.Texts.Add(new DrawnText { Text = text, Rect = ToScreen(position) });

        /// <summary>
        /// Returns true, and uses the event, when a left mouse-down falls in the button.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            EngineLoop.Texts.Add(new DrawnText { Text = text, Rect = ToScreen(position), IsButton = true });
            Event e = Event.current;
            // Unity's GUI.Button returns true on the mouse-up that follows a press inside it, not
            // on the press itself.
            if (e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        private static Rect ToScreen(Rect local)
        {
            Vector2 offset = Offset;
            Vector3 a = matrix.MultiplyPoint(new Vector3(local.x + offset.x, local.y + offset.y, 0f));
            Vector3 b = matrix.MultiplyPoint(new Vector3(local.xMax + offset.x, local.yMax + offset.y, 0f));
            Vector3 c = matrix.MultiplyPoint(new Vector3(local.x + offset.x, local.yMax + offset.y, 0f));
            Vector3 d = matrix.MultiplyPoint(new Vector3(local.xMax + offset.x, local.y + offset.y, 0f));
            float minX = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), minY = Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y));
            float maxX = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)), maxY = Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y));
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            float rad = angle / Mathf.Rad2Deg, cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            AroundPivot(new Matrix4x4 { m00 = cos, m01 = -sin, m10 = sin, m11 = cos }, pivot);
        }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot) => AroundPivot(new Matrix4x4 { m00 = scale.x, m11 = scale.y }, pivot);

        private static void AroundPivot(Matrix4x4 transform, Vector2 pivot)
        {
            Vector2 p = pivot + GUI.Offset;
            GUI.matrix = new Matrix4x4 { m00 = 1f, m11 = 1f, m03 = p.x, m13 = p.y } * transform * new Matrix4x4 { m00 = 1f, m11 = 1f, m03 = -p.x, m13 = -p.y } * GUI.matrix;
        }
    }

    public static class GUILayout
    {
        private const float Spacing = 4f;
        private static Vector2 _cursor;
        private static bool _horizontal;
        private static float _rowHeight;

        public static GUILayoutOption Width(float width) => new GUILayoutOption { Width = width };
        public static GUILayoutOption Height(float height) => new GUILayoutOption { Height = height };

        public static void BeginArea(Rect screenRect)
        {
            GUI.BeginGroup(screenRect);
            _cursor = Vector2.zero;
        }

        public static void EndArea() => GUI.EndGroup();

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            // Ignores the options, unlike Unity, which applies them to the row.
            _horizontal = true;
            _rowHeight = 0f;
        }

        public static void EndHorizontal()
        {
            _horizontal = false;
            _cursor = new Vector2(0f, _cursor.y + _rowHeight + Spacing);
        }

        /// <summary>
        /// A layout label is as wide as its text, rich-text tags left out.
        /// </summary>
        public static void Label(string text, params GUILayoutOption[] options) =>
            GUI.Label(GUILayoutUtility.GetRect(new GUIContent(Regex.Replace(text, "<[^>]*>", "")), GUI.skin.button, options), text);

        internal static Rect NextRect(float width, float height)
        {
            Rect rect = new Rect(_cursor.x, _cursor.y, width, height);
            if (_horizontal)
            {
                _cursor.x += width + Spacing;
                _rowHeight = Mathf.Max(_rowHeight, height);
            }
            else
            {
                _cursor.y += height + Spacing;
            }
            return rect;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            float? width = options.LastOrDefault(o => o.Width.HasValue)?.Width, height = options.LastOrDefault(o => o.Height.HasValue)?.Height;
            // Ignores the style and sizes text at 7 px per character and 20 px high, whereas Unity
            // measures the content with the style.
            return GUILayout.NextRect(width ?? content.text.Length * 7f, height ?? 20f);
        }
    }
}
