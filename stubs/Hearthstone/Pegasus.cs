// Stand-in for the Hearthstone client's protocol types (the PegasusShared and PegasusGame
// namespaces) that the plugin names, written for this project.
namespace PegasusShared
{
    public enum GameType
    {
        GT_UNKNOWN = 0,
        GT_VS_AI = 1,
        GT_VS_FRIEND = 2,
        GT_TUTORIAL = 4,
        GT_ARENA = 5,
        GT_RANKED = 7,
        GT_CASUAL = 8,
        GT_TAVERNBRAWL = 16,
        GT_BATTLEGROUNDS = 50,
        GT_BATTLEGROUNDS_FRIENDLY = 51,
        GT_BATTLEGROUNDS_AI_VS_AI = 56,
        GT_BATTLEGROUNDS_PLAYER_VS_AI = 57,
        GT_BATTLEGROUNDS_DUO = 63,
        GT_BATTLEGROUNDS_DUO_FRIENDLY = 65,
    }

    public enum FormatType
    {
        FT_UNKNOWN = 0,
        FT_WILD = 1,
        FT_STANDARD = 2,
        FT_CLASSIC = 3,
        FT_TWIST = 4,
    }
}

namespace PegasusGame
{
    public class HistoryBlock
    {
        public enum Type
        {
            INVALID = 0,
            ATTACK = 1,
            JOUST = 2,
            POWER = 3,
            TRIGGER = 5,
            DEATHS = 6,
            PLAY = 7,
            FATIGUE = 8,
            RITUAL = 9,
            REVEAL_CARD = 10,
            GAME_RESET = 11,
            MOVE_MINION = 12,
        }
    }

    /// <summary>What the game server tells the client about the game as it joins.</summary>
    public class GameSetup
    {
        public int Board;
        public uint DisconnectWhenStuckSeconds;
        public int KeepAliveFrequencySeconds;
    }
}
