using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace HsPuzzleBridge
{
    /// <summary>Puts the game right once a hard rewind has settled. It stops the
    /// rope, re-reads the leaderboard and sets the opponents on it. It also
    /// refreshes the opposing name banner, finishes the turn start and re-fires
    /// the turn timer.</summary>
    [HarmonyPatch(typeof(GameState), nameof(GameState.SetGameResetState))]
    internal static partial class AfterRewindFixups
    {
        private const float SettleSeconds = 0.3f;

        /// <summary>The game tag that is 1 while a Battlegrounds combat is shown.</summary>
        private static readonly GAME_TAG CombatTag = (GAME_TAG)1522;

        private static void Postfix(GameState.ResetGamePhase resetGamePhase)
        {
            // Runs once per reset, at the phase before the start is sent, and only in a local
            // game. Other phases and online games fall through untouched.
            if (resetGamePhase != GameState.ResetGamePhase.PRE_SEND_START || !ReplaySpeed.InLocalGame) return;
            // The rope is killed at once, not after the settle delay, so it cannot tick while the
            // rewind settles. A failure here is logged and does not stop the coroutine.
            try { RopeOnReplayClock.KillRope(GameState.Get()); }
            catch (Exception e) { Plugin.Log.LogWarning("Rope kill after rewind: " + e.Message); }
            Plugin.Instance.StartCoroutine(Apply());
        }

        /// <summary>What the scene holds right now: Resources finds every loaded
        /// instance, whatever it is parented under.</summary>
        private static string Detail()
        {
            // Scene.IsValid drops prefabs and assets that FindObjectsOfTypeAll also returns,
            // leaving only instances placed in a scene.
            var managers = Resources.FindObjectsOfTypeAll<PlayerLeaderboardManager>()
                .Where(o => o.gameObject.scene.IsValid()).ToArray();
            var current = PlayerLeaderboardManager.Get();
            var sb = new StringBuilder($"{managers.Length} manager(s)");
            foreach (var m in managers)
                sb.Append($" [{m.GetInstanceID()}{(m == current ? " Get" : "")} active={m.isActiveAndEnabled}]");
            if (current == null) return sb.ToString();
            var teams = Traverse.Create(current).Field("m_teams").GetValue<List<PlayerLeaderboardTeam>>();
            sb.Append($"; {teams?.Count ?? 0} team(s) in list order:");
            if (teams != null) foreach (var team in teams)
            {
                // A team with no tile leaves card null. Its player id then prints empty and its
                // tile depth prints as NaN.
                var card = current.GetAllTiles().FirstOrDefault(t => t.Team == team);
                sb.Append($" p{card?.Entity?.GetTag(GAME_TAG.PLAYER_ID)}"
                    + $" team#{team.GetInstanceID()} z={team.transform.position.z:0.000}"
                    + $" tile z={(card != null ? card.transform.position.z : float.NaN):0.000}"
                    // running tweens on the team
                    + $" tweens={iTween.Count(team.gameObject)}/{team.GetComponents<iTween>().Length}"
                    + (team.gameObject.activeInHierarchy ? "" : " inactive") + ";");
            }
            // every team in the scene, parented or loose under whatever
            var sceneTeams = Resources.FindObjectsOfTypeAll<PlayerLeaderboardTeam>()
                .Where(o => o.gameObject.scene.IsValid()).ToArray();
            return sb.Append($" teams in scene {sceneTeams.Length}").ToString();
        }

        /// <summary>Who draws on top, first (highest), from the teams' own depth.</summary>
        internal static string DrawnOrder()
        {
            var mgr = PlayerLeaderboardManager.Get();
            if (mgr == null) return "none";
            // Tiles missing an entity or a team are skipped. Higher z sorts first, so "p3#1:40hp"
            // means player 3, place 1, 40 health.
            return string.Join(" ", mgr.GetAllTiles()
                .Where(t => t.Entity != null && t.Team != null)
                .OrderByDescending(t => t.Team.transform.position.z)
                .Select(t => $"p{t.Entity.GetTag(GAME_TAG.PLAYER_ID)}#{t.Entity.GetRealTimePlayerLeaderboardPlace()}"
                    + $":{t.Entity.GetRealTimeRemainingHP()}hp"));
        }

        /// <summary>Logs the leaderboard's order and detail two seconds later.</summary>
        private static IEnumerator LogDrawnOrderLater()
        {
            yield return new WaitForSecondsRealtime(2f);
            try
            {
                Plugin.Log.LogInfo("Leaderboard 2 s after the rewind, top to bottom: " + DrawnOrder());
                Plugin.Log.LogInfo("Leaderboard detail: " + Detail());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Leaderboard order: " + e.Message); }
        }

        private static IEnumerator Apply()
        {
            // Realtime wait, so a changed Time.timeScale during replays does not stretch or shrink
            // the 0.3 s settle.
            yield return new WaitForSecondsRealtime(SettleSeconds);
            var gs = GameState.Get();
            var us = gs?.GetFriendlySidePlayer();
            // Without a friendly player there is nothing to fix, and every later step would fail.
            if (us == null) yield break;
            // In a Battlegrounds combat the shop's phase must read as combat.
            try
            {
                var bg = gs.GetGameEntity() as TB_BaconShop;
                // The phase is only forced when the combat tag reads exactly 1 and the shop does
                // not already report combat, so a settled state is left alone.
                if (bg != null && gs.GetGameEntity().GetTag(CombatTag) == 1 && !bg.IsBattlePhase())
                {
                    // The phase field is written directly as the raw value 2, which IsBattlePhase
                    // is taken to read as combat. A typed setter would not be used here.
                    Traverse.Create(bg).Field("m_gamePhase").SetValue(2);
                    Plugin.Log.LogInfo("After rewind: in a combat, the BG phase set to combat");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("BG phase after rewind: " + e.Message); }

            // Re-read the leaderboard once the boards show their settled positions.
            try { RefreshLeaderboard(gs); } catch (Exception e) { Plugin.Log.LogWarning("Leaderboard re-read after rewind: " + e.Message); }

            try
            {
                var mgr = PlayerLeaderboardManager.Get();
                if (mgr != null)
                {
                    var op = us.GetTag(GAME_TAG.NEXT_OPPONENT_PLAYER_ID);
                    // While we hold the turn we are in the shop and the opponent
                    // is only the next one; otherwise it is the current one.
                    var cur = gs.GetCurrentPlayer();
                    bool ourShop = cur != null && cur.IsFriendlySide();
                    mgr.SetNextOpponent(op);
                    // -1 clears the current opponent while we shop. The next opponent is still set
                    // first, so the swords show the upcoming fight.
                    mgr.SetCurrentOpponent(ourShop ? -1 : op);
                    mgr.UpdateSwordsDisplay();
                    Plugin.Log.LogInfo($"After rewind: opponent p{op}, " + (ourShop ? "next (in the shop)" : "current (in a combat)"));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Leaderboard refresh after rewind: " + e.Message); }

            // Runs on its own coroutine, so the two-second wait does not delay the banner and turn
            // fixes below.
            Plugin.Instance.StartCoroutine(LogDrawnOrderLater());

            // Clear the opposing name banner and let it rebuild from the hero.
            try
            {
                var plate = Gameplay.Get()?.GetNameBannerForSide(Player.Side.OPPOSING);
                var opposing = gs.GetOpposingSidePlayer();
                if (plate != null && opposing?.GetHero() != null)
                {
                    // Blanking the name first makes UpdateHeroNameBanner rebuild it from the
                    // opposing hero, not keep the name from before the rewind.
                    plate.SetName("");
                    plate.UpdateHeroNameBanner();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Name banner refresh after rewind: " + e.Message); }

            // The hard reset can leave the turn start unfinished.
            try { FinishTurnStart(gs); }
            catch (Exception e) { Plugin.Log.LogWarning("Turn start after rewind: " + e.Message); }

            // The timer is refired last, after the turn start is finished, so it starts from the
            // final turn state.
            try { RopeOnReplayClock.RefireTimer(gs); }
            catch (Exception e) { Plugin.Log.LogWarning("Timer after rewind: " + e.Message); }
        }

        private static readonly AccessTools.FieldRef<TurnStartManager, bool> TwoScoopsDisplayed =
            AccessTools.FieldRefAccess<TurnStartManager, bool>("m_twoScoopsDisplayed");

        /// <summary>Completes a turn start the reset may have cut short: when the
        /// manager still listens for turn events on our turn in the action step,
        /// marks the ceremony as shown and plays the turn events.</summary>
        private static void FinishTurnStart(GameState gs)
        {
            var tm = TurnStartManager.Get();
            var ge = gs.GetGameEntity();
            if (tm == null || ge == null) return;
            int step = ge.GetTag(GAME_TAG.STEP);
            int nextStep = ge.GetTag(GAME_TAG.NEXT_STEP);
            bool listening = tm.IsListeningForTurnEvents();
            bool ourTurn = gs.IsLocalSidePlayerTurn();
            Plugin.Log.LogInfo($"After rewind: turn start listening={listening} blocking={tm.IsBlockingInput()} "
                + $"ourTurn={ourTurn} step={step} nextStep={nextStep}");
            // All three must hold: still listening for turn events, our turn, and the action step.
            // Anything else is a turn start that either finished or is not ours, and forcing it
            // would replay events.
            if (!listening || !ourTurn || step != (int)TAG_STEP.MAIN_ACTION) return;

            // Mark the ceremony as played and deal the turn events.
            TwoScoopsDisplayed(tm) = true;
            tm.BeginPlayingTurnEvents();
        }
    }

    /// <summary>Logs each leaderboard re-layout, its caller and the drawn order.
    /// Only in a local game.</summary>
    [HarmonyPatch(typeof(PlayerLeaderboardManager), nameof(PlayerLeaderboardManager.UpdateLayout))]
    internal static class LogLeaderboardLayout
    {
        private static void Postfix(bool animate)
        {
            // Outside a local game the patch does nothing, so ordinary play logs nothing.
            if (!ReplaySpeed.InLocalGame) return;
            try
            {
                // Frame 0 is this postfix and frame 1 is the Harmony wrapper around UpdateLayout,
                // so frame 2 is taken as whoever called UpdateLayout. This breaks if the patch
                // layering changes.
                var from = new System.Diagnostics.StackFrame(2).GetMethod();
                Plugin.Log.LogInfo($"Leaderboard UpdateLayout(animate {animate}) from "
                    + $"{from?.DeclaringType?.Name}.{from?.Name}: {AfterRewindFixups.DrawnOrder()}");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Leaderboard layout log: " + e.Message); }
        }
    }

    /// <summary>A bug for the leaderboard's hint line: legs and antennae.</summary>
    internal static class BugGlyph
    {
        /// <summary>The head and body ellipses, then per side an antenna and
        /// three legs.</summary>
        public static IEnumerable<Vector2[]> Shapes(Vector2 centre, float size)
        {
            // Coordinates are in units of size, about -0.5 to 0.5, with negative y at the head.
            // With size 10 and centre (0,0), At(0,-0.31) is (0,-3.1).
            Vector2 At(float x, float y) => centre + new Vector2(x, y) * size;
            yield return Glyph.Ellipse(At(0f, -0.31f), 0.11f * size, 0.1f * size, 14);
            yield return Glyph.Ellipse(At(0f, 0.08f), 0.21f * size, 0.28f * size, 24);
            // The side is mirrored by sign, so the left and right antenna and legs are symmetric
            // about the vertical axis.
            foreach (float side in new[] { -1f, 1f })
            {
                yield return Glyph.Segment(At(side * 0.05f, -0.38f), At(side * 0.17f, -0.5f), 0.06f * size);
                yield return Glyph.Segment(At(side * 0.14f, -0.08f), At(side * 0.38f, -0.24f), 0.075f * size);
                yield return Glyph.Segment(At(side * 0.17f, 0.07f), At(side * 0.43f, 0.05f), 0.075f * size);
                yield return Glyph.Segment(At(side * 0.14f, 0.24f), At(side * 0.36f, 0.44f), 0.075f * size);
            }
        }

        /// <summary>A vertical bar along the body's axis.</summary>
        public static Vector2[] Split(Vector2 centre, float size)
            => Glyph.Segment(centre + new Vector2(0f, -0.14f) * size, centre + new Vector2(0f, 0.34f) * size,
                0.045f * size);
    }
}
