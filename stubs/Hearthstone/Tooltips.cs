// Stand-in for the Hearthstone client's tooltips (TooltipZone, TooltipPanel), written for this
// project. A zone shows one panel at a time, made from its tooltip prefab (a headline and a body
// over a blank backing), at its display location or at the zone itself.
using UnityEngine;

public partial class TooltipZone : MonoBehaviour
{
    public GameObject tooltipPrefab;
    public Transform tooltipDisplayLocation;

    private GameObject m_tooltip;

    public TooltipPanel ShowTooltip(string headline, string bodytext, float scale, int index = 0)
    {
        HideTooltip();
        if (tooltipPrefab == null) return null;
        var at = tooltipDisplayLocation != null ? tooltipDisplayLocation : transform;
        m_tooltip = Instantiate(tooltipPrefab, at, false);
        m_tooltip.name = tooltipPrefab.name;
        m_tooltip.SetActive(true);
        m_tooltip.transform.localScale = Vector3.one * scale;
        LayerUtils.SetLayer(m_tooltip, gameObject.layer);
        var panel = m_tooltip.GetComponent<TooltipPanel>();
        panel.SetName(headline);
        panel.SetBodyText(bodytext);
        return panel;
    }

    public void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
    }
}

public partial class TooltipPanel : MonoBehaviour
{
    private UberText m_name;
    private UberText m_body;

    /// <summary>Destroyed, as Unity tells: a destroyed object equals null.</summary>
    public bool Destroyed => this == null;

    internal void SetParts(UberText name, UberText body)
    {
        m_name = name;
        m_body = body;
    }

    public void SetName(string name)
    {
        if (m_name != null) m_name.Text = name ?? "";
    }

    public void SetBodyText(string body)
    {
        if (m_body != null)
        {
            m_body.Text = body ?? "";
            m_body.gameObject.SetActive(!string.IsNullOrEmpty(body));
        }
    }
}
