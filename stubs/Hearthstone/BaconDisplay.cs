// Stand-in for the Hearthstone client's Battlegrounds lobby (BaconDisplay), written for this
// project. Entering the BACON scene mode makes it (SceneMgr), leaving destroys it with all it
// made. It lays out what the plugin builds on: the lobby's camera looking down on the lobby's
// plane (X right, Z up the screen), the lobby object "BaconLobby_PC" with the stats button and
// the "?" info button (widgets), and the stats page "BaconStatsFrame_PC" (a widget, shown by the
// stats button and hidden by its back button). Once the stats button's widget is ready the
// display sets it up in OnStatsButtonReady, with the button's visual controller.
using System.Runtime.CompilerServices;
using Hearthstone.UI;
using UnityEngine;

public partial class BaconDisplay : MonoBehaviour
{
    private static BaconDisplay s_instance;

    public GameObject m_lobby;
    public WidgetInstance m_statsButton;
    public WidgetInstance m_statsFrame;
    public GameObject m_infoPanel;

    public static BaconDisplay Get() => s_instance;

    /// <summary>The lobby as the BACON scene makes it.</summary>
    internal static GameObject Load()
    {
        var root = new GameObject("BaconDisplay") { layer = (int)GameLayer.Default };
        root.AddComponent<BaconDisplay>();
        return root;
    }

    private void Awake()
    {
        s_instance = this;

        ClientAssets.TopDownCamera("BaconCamera", transform, 100f, 55f, 0f);

        m_lobby = new GameObject("BaconLobby_PC") { layer = (int)GameLayer.Default };
        m_lobby.transform.SetParent(transform, false);

        m_statsButton = ClientAssets.Widget(ClientAssets.BaconStatsButton, "StatsButton", m_lobby.transform, new Vector3(62f, 2f, -28f));
        m_statsButton.RegisterReadyListener(_ =>
        {
            OnStatsButtonReady(m_statsButton.GetComponentInChildren<VisualController>(true));
        });
        ClientAssets.Widget(ClientAssets.InfoButton, "InfoButton", m_lobby.transform, new Vector3(72f, 2f, -28f));

        m_infoPanel = new GameObject("InfoPanel") { layer = (int)GameLayer.Default };
        m_infoPanel.transform.SetParent(m_lobby.transform, false);
        m_infoPanel.transform.localPosition = new Vector3(62f, 3f, -15f);
        ClientAssets.Quad("InfoPanel_mesh", m_infoPanel.transform, Vector3.zero, 24f, 14f, ClientAssets.Blank("Bacon_InfoPanel"));
        ClientAssets.Label("InfoText", m_infoPanel.transform, new Vector3(0f, 0.1f, 0f), "Battlegrounds", 22f, 12f, 150f);
        m_infoPanel.SetActive(false);

        m_statsFrame = ClientAssets.Widget(ClientAssets.BaconStatsFrame, "BaconStatsFrame_PC", m_lobby.transform, new Vector3(0f, 5f, 0f));
        // The stats page waits, loaded, until the stats button asks for it.
        m_statsFrame.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnStatsButtonReady(VisualController buttonVisualController)
    {
        buttonVisualController?.SetState("ENABLED");
    }

    /// <summary>What the stats button's click does: the stats page comes up.</summary>
    public void ShowStats()
    {
        if (m_statsFrame == null) return;
        m_statsFrame.gameObject.SetActive(true);
        m_statsFrame.TriggerEvent("SHOW");
    }

    /// <summary>What the "?" button's click does: the lobby's help comes up or goes.</summary>
    public void ToggleInfo()
    {
        if (m_infoPanel != null) m_infoPanel.SetActive(!m_infoPanel.activeSelf);
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}
