// Stand-in for the Hearthstone client's top bar (BnetBar, BnetBarMenuButton) and its game menu
// (GameMenu), written for this project. The bar lasts for the whole session on its own layer,
// drawn by its own camera: a menu button (its background is the bar's art atlas, its tooltip
// zone borrows the bar's tooltip prefab) and the clock, which shows the local time. The menu
// button opens and closes the game menu; the menu's Leave button leaves a game.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BnetBar : MonoBehaviour
{
    private static BnetBar s_instance;

    public BnetBarMenuButton m_menuButton;
    public UberText m_currentTime;

    private string m_shownTime;

    public static BnetBar Get() => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void Start()
    {
        m_menuButton?.AddEventListener(UIEventType.RELEASE, e => GameMenu.Get()?.Toggle());
    }

    private void Update()
    {
        if (m_currentTime == null) return;
        var time = DateTime.Now.ToString("HH:mm");
        if (time == m_shownTime) return;
        m_shownTime = time;
        m_currentTime.GameStringLookup = false;
        m_currentTime.Text = time;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}

public partial class BnetBarMenuButton : PegUIElement
{
    private MeshRenderer m_defaultBackground;

    internal void SetBackground(MeshRenderer background)
    {
        m_defaultBackground = background;
    }
}

public partial class GameMenu : MonoBehaviour
{
    private static GameMenu s_instance;

    public GameObject m_menu;
    public UIBButton m_leaveButton;
    public UIBButton m_resumeButton;

    public static GameMenu Get() => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void Start()
    {
        m_leaveButton?.AddEventListener(UIEventType.RELEASE, LeaveButtonPressed);
        m_resumeButton?.AddEventListener(UIEventType.RELEASE, e => Hide());
    }

    public bool IsShown() => m_menu != null && m_menu.activeSelf;

    public void Show()
    {
        if (m_menu == null) return;
        m_menu.SetActive(true);
        // Leave is offered only in a game.
        m_leaveButton?.gameObject.SetActive(SceneMgr.Get()?.GetMode() == SceneMgr.Mode.GAMEPLAY);
    }

    public void Hide()
    {
        m_menu?.SetActive(false);
    }

    public void Toggle()
    {
        if (IsShown()) Hide();
        else Show();
    }

    /// <summary>Leaves the game for the hub, unless leaving has already chosen where to go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LeaveButtonPressed(UIEvent e)
    {
        Hide();
        var scene = SceneMgr.Get();
        if (scene == null || scene.IsTransitioning() || scene.GetMode() != SceneMgr.Mode.GAMEPLAY) return;
        scene.SetNextMode(SceneMgr.Mode.HUB);
    }
}

/// <summary>A notice on the board (a speech bubble, a counter); it holds nothing the plugin
/// reads.</summary>
public partial class Notification : MonoBehaviour
{
}

public partial class OptionsMenu : MonoBehaviour
{
    public DropdownControl m_graphicsQuality;
}
