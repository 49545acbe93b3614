// Stand-in for Unity's managed API, written for this project: the immediate-mode GUI (IMGUI)
// types the plugin uses. Nothing is drawn; the events (Event.current, with GUI.matrix applied to
// the mouse position as Unity does) are real, and the drawing calls only read their arguments.
using System;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }

    /// <summary>One IMGUI event. Positions are in GUI space: origin top left, y down.</summary>
    public sealed class Event
    {
        private EventType m_Type;
        // Kept in screen GUI space; the property answers in the space of the current GUI.matrix.
        private Vector2 m_ScreenMousePosition;

        public Event()
        {
        }

        /// <summary>The event being processed; set by the frame loop around each OnGUI call, null outside them.</summary>
        public static Event current { get; set; }

        public EventType type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        /// <summary>
        /// The mouse position in the current GUI space: Unity applies the inverse of GUI.matrix,
        /// so a scaled GUI compares it with its own (scaled) rectangles.
        /// </summary>
        public Vector2 mousePosition
        {
            get
            {
                var m = GUI.matrix;
                return m.isIdentity ? m_ScreenMousePosition : (Vector2)m.inverse.MultiplyPoint3x4(m_ScreenMousePosition);
            }
            // The frame loop sets it under the reset (identity) matrix: in screen GUI space.
            set { m_ScreenMousePosition = value; }
        }

        public int button { get; set; }

        /// <summary>
        /// Marks the event as handled, so later controls see EventType.Used. Repaint and Layout
        /// events are for every control and cannot be used, as in Unity.
        /// </summary>
        public void Use()
        {
            if (m_Type == EventType.Repaint || m_Type == EventType.Layout)
            {
                Console.Error.WriteLine("Event.Use() should not be called for events of type " + m_Type);
                return;
            }
            type = EventType.Used;
        }

        public override string ToString() => "Event:" + m_Type;
    }

    public class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>A copy of <paramref name="other"/>, with its own state objects.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            normal = other.normal.Copy();
            fontSize = other.fontSize;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        // 0 means the font's own size, as in Unity.
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
    }

    public sealed class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = new GUIStyle();

        /// <summary>The built-in skin's styles, as far as their settings matter without drawing.</summary>
        internal static GUISkin CreateDefault()
        {
            var light = new Color(0.9f, 0.9f, 0.9f, 1f);
            var skin = new GUISkin { name = "GameSkin" };
            skin.label = new GUIStyle { wordWrap = true, alignment = TextAnchor.UpperLeft };
            skin.label.normal.textColor = light;
            return skin;
        }
    }

    public static class GUI
    {
        private static GUISkin s_DefaultSkin;
        private static GUISkin s_Skin;
        private static Matrix4x4 s_Matrix = Matrix4x4.identity;

        /// <summary>The transform from GUI space to screen GUI space; it must be invertible.</summary>
        public static Matrix4x4 matrix
        {
            get { return s_Matrix; }
            set
            {
                if (value.determinant == 0f)
                {
                    Console.Error.WriteLine("Ignoring invalid matrix assigned to GUI.matrix - the matrix needs to be invertible. Did you scale by 0 on Z-axis?");
                    return;
                }
                s_Matrix = value;
            }
        }

        /// <summary>The skin in use; null restores the built-in one.</summary>
        public static GUISkin skin
        {
            get
            {
                if (s_Skin == null)
                {
                    if (s_DefaultSkin == null)
                    {
                        s_DefaultSkin = GUISkin.CreateDefault();
                    }
                    s_Skin = s_DefaultSkin;
                }
                return s_Skin;
            }
            set { s_Skin = value; }
        }

        /// <summary>
        /// Unity resets the global GUI state at the start of each OnGUI call; the frame loop calls
        /// this before each one.
        /// </summary>
        internal static void BeginOnGUI()
        {
            s_Matrix = Matrix4x4.identity;
            s_Skin = null;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            CheckOnGUI();
            if (image == null)
            {
                Console.Error.WriteLine("null texture passed to GUI.DrawTexture");
            }
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            CheckOnGUI();
        }

        // GUI calls are only valid while an OnGUI call handles an event.
        private static void CheckOnGUI()
        {
            if (Event.current == null)
            {
                throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
            }
        }
    }
}
