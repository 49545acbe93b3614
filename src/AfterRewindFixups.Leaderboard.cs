using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace HsPuzzleBridge
{
    internal static partial class AfterRewindFixups
    {
        /// <summary>Re-reads the leaderboard from the players' entities: the
        /// teams are put back in the order of the places the heroes hold now,
        /// and laid out again without animation.</summary>
        /// <remarks>A hard reset sets the tags again without the changes the
        /// leaderboard listens to, so it keeps the order from before the
        /// rewind until the next place change.</remarks>
        private static void RefreshLeaderboard(GameState gs)
        {
            var mgr = PlayerLeaderboardManager.Get();
            if (mgr == null) return;
            var teams = Traverse.Create(mgr).Field("m_teams").GetValue<List<PlayerLeaderboardTeam>>();
            var tiles = mgr.GetAllTiles();
            if (teams == null || tiles == null) return;
            var before = DrawnOrder();
            // Each tile's place is read from the game's entity of the same id, since the reset
            // may have put new entities where the tile still holds the old one.
            int Place(PlayerLeaderboardTeam team)
            {
                var tile = tiles.FirstOrDefault(t => t.Team == team && t.Entity != null);
                if (tile == null) return int.MaxValue;
                var entity = gs.GetEntity(tile.Entity.GetTag(GAME_TAG.ENTITY_ID)) ?? tile.Entity;
                int place = entity.GetRealTimePlayerLeaderboardPlace();
                // A place of 0 is one not given yet; those go after every placed team.
                return place > 0 ? place : int.MaxValue;
            }
            // OrderBy is stable, so teams with the same place keep their order.
            var sorted = teams.OrderBy(Place).ToList();
            teams.Clear();
            teams.AddRange(sorted);
            // Not animated: the board is already where it settled, so the tiles just stand in
            // their places.
            mgr.UpdateLayout(false);
            // The layout's own log line (LogLeaderboardLayout) says the order it comes to.
            Plugin.Log.LogInfo($"After rewind: leaderboard re-read from the heroes' places (drawn before: {before})");
        }
    }
}
