/*
 * Prepares a replayed game to be watched from one player's side. PrepareJoin sets GameMgr's
 * private next-spectator flag and marks a join as pending. The prefixes on OnRealTimeCreateGame
 * and OnResetGame pick the first player with a nonzero account id and write a new copy of that id
 * into SpectatorManager's friendly-side field, keeping it in _ours. Update clears the pending flag
 * once the local game is running, and after that game is left, clears the field only if it still
 * holds that exact copy.
 */
using Blizzard.GameService.SDK.Client.Integration;
using BnetEntityId = Blizzard.GameService.SDK.Client.Integration.BnetEntityId;
using HarmonyLib;
using UnityEngine;

namespace HsPuzzleBridge
{
    // A replayed game is watched as a spectator game. When it is created or reset, the player with a real account id
    // is made the spectatee, so that side is shown as the friendly one; the setting is undone once the local game is left.
    internal static class SpectatorJoin
    {
        private static readonly AccessTools.FieldRef<SpectatorManager, BnetGameAccountId> Spectatee =
            AccessTools.FieldRefAccess<SpectatorManager, BnetGameAccountId>("m_spectateeFriendlySide");
        private static readonly AccessTools.FieldRef<GameMgr, bool> NextSpectator =
            AccessTools.FieldRefAccess<GameMgr, bool>("m_nextSpectator");

        /// <summary>
        /// The id object this class wrote into SpectatorManager; Update compares against it by
        /// reference.
        /// </summary>
        private static BnetGameAccountId _ours;
        /// <summary>
        /// True from PrepareJoin until a local game is seen, so Update does not undo the setting
        /// before the game has started.
        /// </summary>
        private static bool _joining;

        public static void PrepareJoin()
        {
            NextSpectator(GameMgr.Get()) = true;
            _joining = true;
        }

        public static void Update()
        {
            if (ReplaySpeed.InLocalGame) { _joining = false; return; }
            if (_joining || (BnetEntityId)_ours == null) return;
            var spec = SpectatorManager.Get();
            // A spectatee written by other code, a different object, is left in place.
            if (spec != null && ReferenceEquals(Spectatee(spec), _ours)) Spectatee(spec) = null;
            _ours = null;
        }

        private static void PickWatchedPlayer(Network.HistCreateGame createGame)
        {
            // Nothing happens outside a local spectator game or without a player list.
            if (createGame?.Players == null || !ReplaySpeed.InLocalGame || !GameMgr.Get().IsSpectator()) return;
            BnetGameAccountId picked = null;
            foreach (var player in createGame.Players)
            {
                var id = player.GameAccountId;
                if ((BnetEntityId)id == null) continue;
                // An id whose High and Low are both zero counts as no account.
                if (((BnetEntityId)id).High == 0 && ((BnetEntityId)id).Low == 0) continue;
                if ((BnetEntityId)picked != null)
                {
                    Plugin.Log.LogWarning("Spectator join: more than one player with an account id; watching the first");
                    // The first player with an id wins; a second one only adds a warning.
                    break;
                }
                picked = id;
            }
            if ((BnetEntityId)picked == null)
            {
                Plugin.Log.LogWarning("Spectator join: no player with an account id in CreateGame; every side will be opposing");
                return;
            }
            var spec = SpectatorManager.Get();
            if (spec == null) return;
            // A new object built from High and Low, so the reference check in Update matches only
            // what was set here.
            _ours = new BnetGameAccountId(((BnetEntityId)picked).High, ((BnetEntityId)picked).Low);
            Spectatee(spec) = _ours;
        }

        [HarmonyPatch(typeof(GameState), "OnRealTimeCreateGame")]
        private static class OnCreateGame
        {
            private static void Prefix(Network.HistCreateGame createGame)
            {
                PickWatchedPlayer(createGame);
            }
        }

        [HarmonyPatch(typeof(GameState), "OnResetGame")]
        private static class OnResetGame
        {
            private static void Prefix(Network.HistResetGame resetGame)
            {
                PickWatchedPlayer(resetGame?.CreateGame);
            }
        }
    }
}
