// Stand-in for the Hearthstone client's data models (Hearthstone.DataModels), written for this
// project: the plain values that widgets bind and show.
using System.Collections.Generic;
using Hearthstone.UI;
using PegasusShared;

namespace Hearthstone.DataModels
{
    /// <summary>A list of models or values that a widget can show item by item.</summary>
    public class DataModelList<T> : List<T>
    {
    }

    public class GameTagValueDataModel : IDataModel
    {
        public GAME_TAG GameTag { get; set; }
        public int Value { get; set; }
    }

    public class CardDataModel : IDataModel
    {
        public string CardId { get; set; }
        public int Attack { get; set; }
        public int Health { get; set; }
        public TAG_PREMIUM Premium { get; set; }
        public DataModelList<SpellType> SpellTypes { get; set; } = new DataModelList<SpellType>();
        public DataModelList<GameTagValueDataModel> GameTagOverrides { get; set; } = new DataModelList<GameTagValueDataModel>();
    }

    /// <summary>One past game of the Battlegrounds stats page.</summary>
    public class BaconPastGameStatsDataModel : IDataModel
    {
        public CardDataModel Hero { get; set; }
        public string HeroName { get; set; }
        public int Place { get; set; }
        public DataModelList<CardDataModel> Minions { get; set; } = new DataModelList<CardDataModel>();
        public CardDataModel HeroPower { get; set; }
        public CardDataModel DualHeroPower { get; set; }
        public CardDataModel Trinket1 { get; set; }
        public CardDataModel Trinket2 { get; set; }
    }

    /// <summary>The Battlegrounds stats page: which mode's stats it shows.</summary>
    public class BaconStatsFrameDataModel : IDataModel
    {
        public GameType GameType { get; set; }
    }
}
