// Stand-in for the Hearthstone client's UIBButton, written for this project: a button
// object whose label is an UberText child.
using UnityEngine;

public class UIBButton : MonoBehaviour
{
    public UberText m_ButtonText;

    public void SetText(string text)
    {
        if (m_ButtonText != null) m_ButtonText.Text = text;
    }
}
