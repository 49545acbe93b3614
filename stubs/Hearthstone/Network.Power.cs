// Stand-in for the Hearthstone client's power-history types (Network's nested types) and its
// find-game call, written for this project. A game server's power history reaches the game as
// a list of these packets: entities, tag changes, blocks, game creation and resets; the turn
// timer comes as a packet of its own. No choices come: EntityChoices is only the type of the
// game state's choice lists.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PegasusGame;
using PegasusShared;

public partial class Network
{
    /// <summary>One packet of power history; its class says which.</summary>
    public abstract class PowerHistory
    {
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
    }

    public class HistShowEntity : PowerHistory
    {
        public Entity Entity;
    }

    public class HistTagChange : PowerHistory
    {
        public int Entity;
        public int Tag;
        public int Value;
    }

    public class HistBlockStart : PowerHistory
    {
        public HistoryBlock.Type BlockType;
        /// <summary>The block's source first, then any further entities it names.</summary>
        public List<int> Entities = new List<int>();
    }

    public class HistBlockEnd : PowerHistory
    {
    }

    public class HistCreateGame : PowerHistory
    {
        public class PlayerData
        {
            public int ID;
            public BnetGameAccountId GameAccountId;
            public Entity Player;
        }

        public Entity Game;
        public List<PlayerData> Players = new List<PlayerData>();
    }

    /// <summary>A snapshot of the whole game that replaces the one shown.</summary>
    public class HistResetGame : PowerHistory
    {
        public HistCreateGame CreateGame;
        /// <summary>The reset comes from a rewind of the game rather than a reconnect.</summary>
        public bool Rewind;
    }

    /// <summary>The server's turn timer: seconds left on that turn, and whether to show it.</summary>
    public class TurnTimerInfo
    {
        public float Seconds;
        public int Turn;
        public bool Show;
    }

    /// <summary>A choice the server offers a player (mulligan, discover, ...); none come here.</summary>
    public class EntityChoices
    {
    }

    /// <summary>Sends the search request to Battle.net's matchmaking; here Battle.net is the host,
    /// which answers with a game server (GameMgr.GameServerFound), so nothing goes out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindGame(GameType gameType, FormatType formatType, int scenarioId, long deckId, string aiDeck, bool restoreSavedGameState)
    {
    }
}
