// Stand-in for the Hearthstone client's UIBButton, written for this project: a clickable
// button whose label is an UberText child. Its events can bubble up to another element (a
// button inside a bigger clickable passes its clicks on to it).
using UnityEngine;

public partial class UIBButton : PegUIElement
{
    public UberText m_ButtonText;
    private PegUIElement m_bubbleUpEvent;

    public void SetText(string text)
    {
        if (m_ButtonText != null) m_ButtonText.Text = text;
    }

    protected override void TriggerListeners(UIEventType type)
    {
        base.TriggerListeners(type);
        if (m_bubbleUpEvent != null && m_bubbleUpEvent != this)
        {
            m_bubbleUpEvent.Bubble(type);
        }
    }
}

public partial class PegUIElement
{
    // An event passed on by a child button, as if it had come here.
    internal void Bubble(UIEventType type) => Send(type);
}
