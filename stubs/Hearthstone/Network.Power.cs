// Stand-in for the Hearthstone client's power-history types and its find-game request
// (Network's nested types), written for this project. A game server's power history reaches
// the game as a list of these packets: entities, tag changes, blocks, game creation and
// resets; the turn timer and the choices come as packets of their own.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PegasusGame;
using PegasusShared;

public partial class Network
{
    public enum PowerType
    {
        INVALID = 0,
        FULL_ENTITY = 1,
        SHOW_ENTITY = 2,
        HIDE_ENTITY = 3,
        TAG_CHANGE = 4,
        BLOCK_START = 5,
        BLOCK_END = 6,
        CREATE_GAME = 7,
        META_DATA = 8,
        CHANGE_ENTITY = 9,
        RESET_GAME = 10,
    }

    /// <summary>One packet of power history.</summary>
    public abstract class PowerHistory
    {
        public PowerType Type { get; }

        protected PowerHistory(PowerType type)
        {
            Type = type;
        }
    }

    /// <summary>An entity as the server describes it: id, card and tags.</summary>
    public class Entity
    {
        public class Tag
        {
            public int Name;
            public int Value;
        }

        public int ID;
        public string CardID = "";
        public List<Tag> Tags = new List<Tag>();
    }

    public class HistFullEntity : PowerHistory
    {
        public Entity Entity;
        public HistFullEntity() : base(PowerType.FULL_ENTITY) { }
    }

    public class HistShowEntity : PowerHistory
    {
        public Entity Entity;
        public HistShowEntity() : base(PowerType.SHOW_ENTITY) { }
    }

    public class HistTagChange : PowerHistory
    {
        public int Entity;
        public int Tag;
        public int Value;
        public HistTagChange() : base(PowerType.TAG_CHANGE) { }
    }

    public class HistBlockStart : PowerHistory
    {
        public HistoryBlock.Type BlockType;
        /// <summary>The block's source first, then any further entities it names.</summary>
        public List<int> Entities = new List<int>();
        public int Target;
        public string EffectCardId = "";
        public HistBlockStart() : base(PowerType.BLOCK_START) { }
    }

    public class HistBlockEnd : PowerHistory
    {
        public HistBlockEnd() : base(PowerType.BLOCK_END) { }
    }

    public class HistCreateGame : PowerHistory
    {
        public class PlayerData
        {
            public int ID;
            public BnetGameAccountId GameAccountId;
            public int CardBack;
            public Entity Player;
        }

        public Entity Game;
        public List<PlayerData> Players = new List<PlayerData>();
        public HistCreateGame() : base(PowerType.CREATE_GAME) { }
    }

    /// <summary>A snapshot of the whole game that replaces the one shown.</summary>
    public class HistResetGame : PowerHistory
    {
        public HistCreateGame CreateGame;
        /// <summary>The reset comes from a rewind of the game rather than a reconnect.</summary>
        public bool Rewind;
        public HistResetGame() : base(PowerType.RESET_GAME) { }
    }

    /// <summary>The server's turn timer: seconds left on that turn, and whether to show it.</summary>
    public class TurnTimerInfo
    {
        public float Seconds;
        public int Turn;
        public bool Show;
    }

    /// <summary>A choice the server offers a player (mulligan, discover, ...).</summary>
    public class EntityChoices
    {
        public int ID;
        public int PlayerId;
        public int Source;
        public int CountMin;
        public int CountMax;
        public List<int> Entities = new List<int>();
    }

    /// <summary>The matchmaking request the client last sent; Battle.net answers it with a
    /// game server (GameMgr.GameServerFound).</summary>
    public class FindGameRequest
    {
        public GameType GameType;
        public FormatType FormatType;
        public int ScenarioId;
        public long DeckId;
        public string AiDeck;
        public bool RestoreSavedGameState;
    }

    private FindGameRequest m_findGameRequest;

    /// <summary>Sends the search request to Battle.net's matchmaking.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindGame(GameType gameType, FormatType formatType, int scenarioId, long deckId, string aiDeck, bool restoreSavedGameState)
    {
        m_findGameRequest = new FindGameRequest
        {
            GameType = gameType,
            FormatType = formatType,
            ScenarioId = scenarioId,
            DeckId = deckId,
            AiDeck = aiDeck,
            RestoreSavedGameState = restoreSavedGameState,
        };
    }

    /// <summary>Drops the search request once matchmaking has answered it or it was canceled.</summary>
    public void ClearFindGameRequest()
    {
        m_findGameRequest = null;
    }
}
