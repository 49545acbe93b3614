// Stand-in for the Hearthstone client's CheckBox, written for this project: a clickable box
// with its label; a click turns the check over before the listeners hear of it.
using UnityEngine;

public partial class CheckBox : PegUIElement
{
    public GameObject m_check;
    public UberText m_uberText;

    private bool m_checked;

    public bool IsChecked() => m_checked;

    public void SetChecked(bool isChecked)
    {
        m_checked = isChecked;
        if (m_check != null) m_check.SetActive(isChecked);
    }

    public void SetButtonText(string text)
    {
        if (m_uberText != null) m_uberText.Text = text;
    }

    protected override void OnRelease()
    {
        if (gameObject.activeInHierarchy) SetChecked(!m_checked);
        base.OnRelease();
    }
}
