// Stand-in for the Hearthstone client's gameplay scene objects (Gameplay, NameBanner,
// TurnStartManager, ChoiceCardMgr, the Battlegrounds leaderboard and iTween), written for this
// project. GameMgr makes the Gameplay object when the scene enters GAMEPLAY; its children are
// the game's managers, timers and spell controllers, and it goes when the game does. Each frame
// Gameplay ends the game once the game server connection is gone, else lets the game state do
// its frame's work.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Gameplay : MonoBehaviour
{
    private static Gameplay s_instance;

    private readonly Dictionary<Player.Side, NameBanner> m_nameBanners = new Dictionary<Player.Side, NameBanner>();
    private MulliganTimer m_mulliganTimer;
    private SpellController m_spellController;
    private ResetGameSpellController m_resetSpellController;
    private bool m_wasConnected;

    public static Gameplay Get() => s_instance;

    /// <summary>Makes the game's scene objects.</summary>
    public static GameObject Create()
    {
        var root = new GameObject("Gameplay");
        root.AddComponent<Gameplay>();
        return root;
    }

    private void Awake()
    {
        s_instance = this;
        foreach (var side in new[] { Player.Side.FRIENDLY, Player.Side.OPPOSING })
        {
            var banner = new GameObject("NameBanner" + side);
            banner.transform.SetParent(transform, false);
            var nameBanner = banner.AddComponent<NameBanner>();
            nameBanner.SetSide(side);
            m_nameBanners[side] = nameBanner;
        }
        AddChild<TurnTimer>("TurnTimer");
        m_mulliganTimer = AddChild<MulliganTimer>("MulliganTimer");
        m_spellController = AddChild<SpellController>("SpellController");
        m_resetSpellController = AddChild<ResetGameSpellController>("ResetGameSpellController");
        AddChild<TurnStartManager>("TurnStartManager");
        AddChild<ChoiceCardMgr>("ChoiceCardMgr");
        if (GameMgr.Get().IsBattlegrounds()) AddChild<PlayerLeaderboardManager>("PlayerLeaderboardManager");
    }

    private T AddChild<T>(string name) where T : Component
    {
        var child = new GameObject(name);
        child.transform.SetParent(transform, false);
        return child.AddComponent<T>();
    }

    private void Update()
    {
        // The scene has moved on: this game goes at the end of the frame.
        if (SceneMgr.Get().GetMode() != SceneMgr.Mode.GAMEPLAY) return;
        var network = Network.Get();
        bool connected = network != null && network.IsConnectedToGameServer();
        if (m_wasConnected && !connected) GameMgr.Get().OnGameServerDisconnected();
        m_wasConnected = connected;
        GameState.Get()?.Update();
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public NameBanner GetNameBannerForSide(Player.Side side) => m_nameBanners.TryGetValue(side, out var banner) ? banner : null;

    public MulliganTimer GetMulliganTimer() => m_mulliganTimer;

    /// <summary>The controller that plays a list which opens a block; none for other lists.</summary>
    public SpellController GetSpellController(PowerTaskList list)
    {
        if (!list.IsStartOfBlock()) return null;
        return list.GetBlockType() == PegasusGame.HistoryBlock.Type.GAME_RESET ? m_resetSpellController : m_spellController;
    }
}

/// <summary>The name plate of one side: the player's name, from its hero.</summary>
public partial class NameBanner : MonoBehaviour
{
    private Player.Side m_side;
    private string m_playerName = "";

    public void SetSide(Player.Side side)
    {
        m_side = side;
    }

    public void SetName(string name)
    {
        m_playerName = name ?? "";
    }

    /// <summary>Shows the name of the side's hero once the banner has none.</summary>
    public void UpdateHeroNameBanner()
    {
        if (!string.IsNullOrEmpty(m_playerName)) return;
        var hero = GameState.Get()?.GetPlayerBySide(m_side)?.GetHero();
        if (hero != null) m_playerName = hero.GetName();
    }
}

/// <summary>The start of the friendly player's turn: the "your turn" ceremony, then the turn's
/// events (draws and so on) play.</summary>
public partial class TurnStartManager : MonoBehaviour
{
    /// <summary>How long the ceremony shows, in game time.</summary>
    private const float TwoScoopsSeconds = 1f;

    private static TurnStartManager s_instance;

    private bool m_listeningForTurnEvents;
    private bool m_blockingInput;
    private bool m_twoScoopsDisplayed;

    public static TurnStartManager Get() => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public bool IsListeningForTurnEvents() => m_listeningForTurnEvents;

    public bool IsBlockingInput() => m_blockingInput;

    /// <summary>Our turn has begun: input waits until the ceremony is shown and the turn's
    /// events have played.</summary>
    public void BeginListeningForTurnEvents()
    {
        m_listeningForTurnEvents = true;
        m_blockingInput = true;
        m_twoScoopsDisplayed = false;
        StartCoroutine(ShowTwoScoops());
    }

    /// <summary>The ceremony shows; then the turn's events play and input is given back.</summary>
    private IEnumerator ShowTwoScoops()
    {
        yield return new WaitForSeconds(TwoScoopsSeconds);
        m_twoScoopsDisplayed = true;
        BeginPlayingTurnEvents();
    }

    public void BeginPlayingTurnEvents()
    {
        if (!m_twoScoopsDisplayed) return;
        m_listeningForTurnEvents = false;
        m_blockingInput = false;
    }
}

/// <summary>The friendly player's choice cards on screen; no choices come, so none show.</summary>
public partial class ChoiceCardMgr : MonoBehaviour
{
    private static ChoiceCardMgr s_instance;

    public static ChoiceCardMgr Get() => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public bool HasChoices() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CancelChoices()
    {
    }
}

/// <summary>The Battlegrounds leaderboard: a tile a player's hero, each in its team, ordered by
/// place (the team's depth: the first place highest). The tiles have no swords to show on the
/// opponents.</summary>
public partial class PlayerLeaderboardManager : MonoBehaviour
{
    private const float TeamSpacing = 0.1f;

    private static PlayerLeaderboardManager s_instance;

    private readonly List<PlayerLeaderboardTeam> m_teams = new List<PlayerLeaderboardTeam>();
    private readonly List<PlayerLeaderboardCard> m_tiles = new List<PlayerLeaderboardCard>();

    public static PlayerLeaderboardManager Get() => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public List<PlayerLeaderboardCard> GetAllTiles() => m_tiles;

    public List<PlayerLeaderboardTeam> GetTeams() => m_teams;

    /// <summary>A tile for a player's hero, in a team of its own.</summary>
    public PlayerLeaderboardCard CreatePlayerTile(Entity hero)
    {
        var teamObject = new GameObject("PlayerLeaderboardTeam");
        teamObject.transform.SetParent(transform, false);
        var team = teamObject.AddComponent<PlayerLeaderboardTeam>();
        var tileObject = new GameObject("PlayerLeaderboardCard");
        tileObject.transform.SetParent(teamObject.transform, false);
        var tile = tileObject.AddComponent<PlayerLeaderboardCard>();
        tile.Entity = hero;
        tile.Team = team;
        team.AddTile(tile);
        m_teams.Add(team);
        m_tiles.Add(tile);
        UpdateLayout(false);
        return tile;
    }

    public void SetNextOpponent(int playerId)
    {
    }

    public void SetCurrentOpponent(int playerId)
    {
    }

    /// <summary>The swords show on the current opponent, or on the next one while there is none;
    /// here there are none to show.</summary>
    public void UpdateSwordsDisplay()
    {
    }

    /// <summary>Orders the teams by their place, the first on top.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLayout(bool animate)
    {
        var ordered = m_teams.OrderBy(t => t.GetPlace() > 0 ? t.GetPlace() : int.MaxValue).ToList();
        m_teams.Clear();
        m_teams.AddRange(ordered);
        for (int i = 0; i < m_teams.Count; i++)
        {
            var position = m_teams[i].transform.localPosition;
            m_teams[i].transform.localPosition = new Vector3(position.x, position.y, -i * TeamSpacing);
        }
    }
}

/// <summary>A team on the leaderboard: one player's tile (two in Duos).</summary>
public partial class PlayerLeaderboardTeam : MonoBehaviour
{
    private readonly List<PlayerLeaderboardCard> m_tiles = new List<PlayerLeaderboardCard>();

    public void AddTile(PlayerLeaderboardCard tile)
    {
        m_tiles.Add(tile);
    }

    public List<PlayerLeaderboardCard> GetTiles() => m_tiles;

    /// <summary>The team's place: its best player's, as the server last said.</summary>
    public int GetPlace()
    {
        int place = 0;
        foreach (var tile in m_tiles)
        {
            int p = tile.Entity?.GetRealTimePlayerLeaderboardPlace() ?? 0;
            if (p > 0 && (place == 0 || p < place)) place = p;
        }
        return place;
    }
}

/// <summary>One player's tile on the leaderboard.</summary>
public partial class PlayerLeaderboardCard : MonoBehaviour
{
    public Entity Entity;
    public PlayerLeaderboardTeam Team;
}

/// <summary>A running tween on an object.</summary>
public partial class iTween : MonoBehaviour
{
    public static int Count(GameObject target) => target == null ? 0 : target.GetComponents<iTween>().Length;
}
