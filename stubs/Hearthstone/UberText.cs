// Stand-in for the Hearthstone client's UberText, written for this project: a text label's state
// (text, box, size, colour, alignment, fit) with a plain layout in place of the client's
// renderer, so that measuring and fitting give sizes. The text lies in the object's local X-Z
// plane, as the board's texts face the camera above it: X across, lines going down -Z. A glyph
// is 0.01 * CharacterSize (times the font's modifier) tall and 0.6 of that wide; a line is 1.2
// glyphs high.
using System;
using UnityEngine;

public class UberText : MonoBehaviour
{
    public enum AlignmentOptions
    {
        Left,
        Center,
        Right,
    }

    public enum AnchorOptions
    {
        Middle,
    }

    private string m_Text = "";
    private bool m_GameStringLookup;
    private float m_Width = 1f;
    private float m_Height = 1f;
    private int m_FontSize = 35;
    private float m_CharacterSize = 5f;
    private float m_MinCharacterSize = 0.001f;
    // The font's own scale of CharacterSize; src reads it by name.
    private float m_CharacterSizeModifier = 1f;
    private Color m_TextColor = Color.white;
    private bool m_ResizeToFit;
    private bool m_ResizeToFitAndGrow;
    private AlignmentOptions m_Alignment = AlignmentOptions.Center;
    private AnchorOptions m_Anchor = AnchorOptions.Middle;

    // What the last layout drew: the character size it settled on and the text's local extent.
    private bool m_updated;
    private float m_RenderedSize = -1f;
    private int m_LineCount;
    private Vector3 m_TextCenter;
    private Vector2 m_TextSize;

    public string Text
    {
        get { return m_Text; }
        set
        {
            if (value == m_Text)
            {
                return;
            }
            m_Text = value ?? "";
            UpdateNow(false);
        }
    }

    // When set, Text is a GameStrings key and what is drawn is its string.
    public bool GameStringLookup
    {
        get { return m_GameStringLookup; }
        set { m_GameStringLookup = value; UpdateText(); }
    }

    public float Width
    {
        get { return m_Width; }
        set { m_Width = Mathf.Max(0.01f, value); UpdateText(); }
    }

    public float Height
    {
        get { return m_Height; }
        set { m_Height = Mathf.Max(0.01f, value); UpdateText(); }
    }

    public int FontSize
    {
        get { return m_FontSize; }
        set { m_FontSize = value; UpdateText(); }
    }

    // The label's normal size; a fit draws it smaller, never larger.
    public float CharacterSize
    {
        get { return m_CharacterSize; }
        set { m_CharacterSize = value; UpdateText(); }
    }

    public Color TextColor
    {
        get { return m_TextColor; }
        set { m_TextColor = value; }
    }

    // The size shrinks until the text fits its box, from the size last drawn: it does not grow
    // back by itself.
    public bool ResizeToFit
    {
        get { return m_ResizeToFit; }
        set { m_ResizeToFit = value; UpdateText(); }
    }

    // With ResizeToFit (which this turns on), each layout starts again from CharacterSize, so a
    // shorter text grows back up to the normal size.
    public bool ResizeToFitAndGrow
    {
        get { return m_ResizeToFitAndGrow; }
        set
        {
            m_ResizeToFitAndGrow = value;
            m_ResizeToFit = m_ResizeToFit || value;
            UpdateText();
        }
    }

    public AlignmentOptions Alignment
    {
        get { return m_Alignment; }
        set { m_Alignment = value; UpdateText(); }
    }

    public AnchorOptions Anchor
    {
        get { return m_Anchor; }
        set { m_Anchor = value; UpdateText(); }
    }

    // Marks the layout stale; it is redone when next measured.
    private void UpdateText()
    {
        m_updated = false;
    }

    // Lays the text out now, as the client does for an active label (or an inactive one when
    // asked).
    public void UpdateNow(bool updateIfInactive = false)
    {
        if (gameObject == null || (!gameObject.activeInHierarchy && !updateIfInactive))
        {
            m_updated = false;
            return;
        }
        Layout();
    }

    public bool IsMultiLine()
    {
        EnsureLayout();
        return m_LineCount > 1;
    }

    // The drawn text's world bounds; empty text gives a zero-sized box at its centre.
    public Bounds GetTextBounds()
    {
        EnsureLayout();
        var half = new Vector3(m_TextSize.x / 2f, 0f, m_TextSize.y / 2f);
        var bounds = new Bounds(transform.TransformPoint(m_TextCenter), Vector3.zero);
        bounds.Encapsulate(transform.TransformPoint(m_TextCenter + new Vector3(-half.x, 0f, -half.z)));
        bounds.Encapsulate(transform.TransformPoint(m_TextCenter + new Vector3(half.x, 0f, -half.z)));
        bounds.Encapsulate(transform.TransformPoint(m_TextCenter + new Vector3(-half.x, 0f, half.z)));
        bounds.Encapsulate(transform.TransformPoint(m_TextCenter + new Vector3(half.x, 0f, half.z)));
        return bounds;
    }

    // The drawn text's centre in the label's local space (src reaches it by name).
    private Vector3 GetTextCenter()
    {
        EnsureLayout();
        return m_TextCenter;
    }

    private void EnsureLayout()
    {
        if (!m_updated)
        {
            Layout();
        }
    }

    private string Shown => m_GameStringLookup ? GameStrings.Get(m_Text) ?? "" : m_Text ?? "";

    private void Layout()
    {
        var lines = Shown.Length == 0 ? new string[0] : Shown.Replace("\r", "").Split('\n');
        var longest = 0;
        foreach (var line in lines)
        {
            longest = Math.Max(longest, line.Length);
        }
        var size = m_CharacterSize;
        if (m_ResizeToFit)
        {
            if (!m_ResizeToFitAndGrow && m_RenderedSize > 0f)
            {
                size = Mathf.Min(size, m_RenderedSize);
            }
            // Shrinks in steps of 5% until the widest line and all lines fit the box, or the
            // minimum is reached; bounded so a zero-sized box cannot spin.
            for (var pass = 0; pass < 200 && size > m_MinCharacterSize && !Fits(size, longest, lines.Length); pass++)
            {
                size = Mathf.Max(m_MinCharacterSize, size * 0.95f);
            }
        }
        m_RenderedSize = size;
        m_LineCount = lines.Length;
        var glyph = size * m_CharacterSizeModifier * 0.01f;
        m_TextSize = new Vector2(longest * glyph * 0.6f, lines.Length * glyph * 1.2f);
        var x = m_Alignment == AlignmentOptions.Left ? (m_TextSize.x - m_Width) / 2f
            : m_Alignment == AlignmentOptions.Right ? (m_Width - m_TextSize.x) / 2f
            : 0f;
        m_TextCenter = new Vector3(x, 0f, 0f);
        m_updated = true;
    }

    private bool Fits(float size, int longest, int lines)
    {
        var glyph = size * m_CharacterSizeModifier * 0.01f;
        return longest * glyph * 0.6f <= m_Width && lines * glyph * 1.2f <= m_Height;
    }
}
