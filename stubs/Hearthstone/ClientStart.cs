// Not a client class: the stand-in's own start, written for this project. It makes the
// client's lasting objects as the game does when it boots (scene manager, dialog manager,
// status line, network, asset loader, input manager, text fonts, the overlay with its camera,
// the top bar with its camera and the game menu), and enters the hub.
using Blizzard.T5.AssetManager;
using UnityEngine;

public static class ClientStart
{
    public static void Boot()
    {
        var root = new GameObject("Hearthstone");
        Object.DontDestroyOnLoad(root);
        root.AddComponent<SceneMgr>();
        root.AddComponent<DialogManager>();
        root.AddComponent<UIStatus>();
        root.AddComponent<Network>();
        root.AddComponent<AssetLoader>();
        root.AddComponent<UniversalInputManager>();
        root.AddComponent<UberTextMgr>();
        MakeOverlay();
        MakeTopBar();
        SceneMgr.Get().SetNextMode(SceneMgr.Mode.HUB);
    }

    // The overlay for popups and panels, on the UI layer, drawn over the scene.
    private static void MakeOverlay()
    {
        var overlay = new GameObject("OverlayUI") { layer = (int)GameLayer.UI };
        Object.DontDestroyOnLoad(overlay);
        var ui = overlay.AddComponent<OverlayUI>();
        ui.m_UICamera = ClientAssets.TopDownCamera("OverlayUICamera", overlay.transform, 500f, 30f, 10f);
    }

    // The top bar on its own layer and camera: the menu button, whose background is the bar's
    // art atlas and whose tooltip zone holds the bar's tooltip prefab, and the clock; and the game
    // menu the button opens.
    private static void MakeTopBar()
    {
        var layer = (int)GameLayer.CameraMask;
        var root = new GameObject("BnetBar") { layer = layer };
        Object.DontDestroyOnLoad(root);
        root.transform.position = new Vector3(0f, -500f, 0f);
        ClientAssets.TopDownCamera("BnetBarCamera", root.transform, 50f, 10f, 20f);

        var bar = root.AddComponent<BnetBar>();
        var menu = ClientAssets.Node("MenuButton", root.transform, new Vector3(16f, 0f, 9f));
        menu.gameObject.AddComponent<BoxCollider>().size = new Vector3(1.5f, 0.1f, 1.5f);
        var menuButton = menu.gameObject.AddComponent<BnetBarMenuButton>();
        var background = ClientAssets.Quad("Background", menu, Vector3.zero, 1.5f, 1.5f, ClientAssets.Blank("BnetBar_Atlas", 1024, 1024));
        menuButton.SetBackground(background.GetComponent<MeshRenderer>());
        menu.gameObject.AddComponent<TooltipZone>().tooltipPrefab = ClientAssets.Prefab(ClientAssets.TooltipPanel);
        bar.m_menuButton = menuButton;
        bar.m_currentTime = ClientAssets.Label("CurrentTime", root.transform, new Vector3(13.5f, 0f, 9f), "", 3f, 1f, 60f);
        ClientAssets.Quad("ClockIcon", bar.m_currentTime.transform, new Vector3(-1.8f, 0f, 0f), 0.6f, 0.6f, ClientAssets.Blank("BnetBar_Atlas", 1024, 1024));

        var gameMenu = root.AddComponent<GameMenu>();
        var panel = ClientAssets.Node("GameMenuPanel", root.transform, new Vector3(0f, 1f, 0f));
        ClientAssets.Quad("GameMenu_mesh", panel, Vector3.zero, 8f, 10f, ClientAssets.Blank("GameMenu"));
        gameMenu.m_leaveButton = ClientAssets.Button("LeaveButton", panel, new Vector3(0f, 0.1f, 2f), 6f, 2f, "UberText", "Leave", "GameMenuButton");
        gameMenu.m_resumeButton = ClientAssets.Button("ResumeButton", panel, new Vector3(0f, 0.1f, -2f), 6f, 2f, "UberText", "Resume", "GameMenuButton");
        gameMenu.m_menu = panel.gameObject;
        panel.gameObject.SetActive(false);
    }
}
