/*
 * Keeps the game's turn timer and rope in step with a replay played on this machine, through
 * Harmony prefixes that leave the game's methods alone outside a local game. A timer update that
 * comes while a game reset is pending or queued is recorded but not applied. KillRope cuts a
 * burning rope and drops parked updates, and RefireTimer feeds the recorded timer back in, less
 * the time since it came at replay speed. The rope's ignition and burn no longer follow the game's
 * own countdown: ignition waits until the remaining time is under the rope cap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HsPuzzleBridge {
  internal static class RopeOnReplayClock {
    static readonly AccessTools.FieldRef<TurnTimer, float> CountdownTimeoutSec = AccessTools.FieldRefAccess<TurnTimer, float>("m_countdownTimeoutSec");
    static readonly AccessTools.FieldRef<TurnTimer, int> LastTickSecondNumber = AccessTools.FieldRefAccess<TurnTimer, int>("m_lastTickSecondNumber");
    static readonly AccessTools.FieldRef<TurnTimer, Coroutine> BelowCapCoroutine = AccessTools.FieldRefAccess<TurnTimer, Coroutine>("m_countdownAnimsWhenBelowCapCoroutine");
    /// <summary>
    /// These lookups by name may be null; every call through them is null-checked or made with ?.
    /// </summary>
    static readonly MethodInfo HandleTurnTimerUpdateAnims = AccessTools.Method(typeof(TurnTimer), "HandleTurnTimerUpdateAnims");
    static readonly MethodInfo UpdateCountdownAnims = AccessTools.Method(typeof(TurnTimer), "UpdateCountdownAnims");
    static readonly MethodInfo ChangeState = AccessTools.Method(typeof(TurnTimer), "ChangeState");
    /// <summary>
    /// The newest timer update and the unscaled time it came at; RefireTimer counts down from
    /// these.
    /// </summary>
    static Network.TurnTimerInfo _last; static float _lastAt;

    /// <summary>
    /// Set only while RefireTimer passes its own update in, so the prefix lets it run without
    /// recording it.
    /// </summary>
    static bool _refiring;

    /// <summary>
    /// Pins the countdown timeout to the rope cap, then redraws the rope from the remaining
    /// seconds.
    /// </summary>
    public static void DriveRope() { if (!ReplaySpeed.InLocalGame) return; var tt = TurnTimer.Get(); if (tt == null || !tt.IsRopeActive() || UpdateCountdownAnims == null) return; CountdownTimeoutSec(tt) = tt.m_RopeCapSeconds; UpdateCountdownAnims.Invoke(tt, new object[] { tt.ComputeCountdownRemainingSec() }); }
    /// <summary>
    /// Replaces the game's below-cap coroutine: it waits a frame at a time until the time left is
    /// at or under the cap, starts the animations once, then clears the stored coroutine.
    /// </summary>
    internal static IEnumerator IgniteOnReplayClock(TurnTimer timer) { while (timer != null && timer.ComputeCountdownRemainingSec() > timer.m_RopeCapSeconds) yield return null; if (timer == null) yield break; float secs = Mathf.Min(timer.ComputeCountdownRemainingSec(), timer.m_RopeCapSeconds); HandleTurnTimerUpdateAnims?.Invoke(timer, new object[] { secs }); BelowCapCoroutine(timer) = null; }
    /// <summary>
    /// The tick counter starts at the cap rounded up: a 15.5 s cap gives 16.
    /// </summary>
    internal static void ResetTickCounter(TurnTimer timer) => LastTickSecondNumber(timer) = Mathf.CeilToInt(timer.m_RopeCapSeconds);
    /// <summary>
    /// Only a rope that is slowing or spinning down is cut; the parked updates are cleared in any
    /// state, and a failure there is logged, not thrown.
    /// </summary>
    public static void KillRope(GameState gs) { var tt = TurnTimer.Get(); if (tt != null) { var timerState = tt.GetCurrentTurnTimerState(); if (timerState == TurnTimerState.RopeSlowingDown || timerState == TurnTimerState.RopeSpinDown) { var coro = BelowCapCoroutine(tt); if (coro != null) { tt.StopCoroutine(coro); BelowCapCoroutine(tt) = null; } ChangeState?.Invoke(tt, new object[] { TurnTimerState.RopeWasCut }); Plugin.Log.LogInfo("After rewind: rope killed"); } } try { Traverse.Create(gs).Field("m_turnTimerUpdates").Method("Clear").GetValue(); } catch (Exception e) { Plugin.Log.LogWarning("After rewind: could not drop parked timer updates: " + e.Message); } }
    /// <summary>
    /// 0.5 s or less counts as run out. Otherwise 60 s seen 10 s ago at speed 2 re-fires with 40 s,
    /// never under 1 s.
    /// </summary>
    public static void RefireTimer(GameState gs) { if (_last == null) return; if (_last.Seconds <= 0.5f) { Plugin.Log.LogInfo("After rewind: no timer to re-fire (turn " + _last.Turn + "'s had run out: a combat)"); return; } float elapsed = Mathf.Max(0, Time.unscaledTime - _lastAt) * ReplaySpeed.Speed; var info = new Network.TurnTimerInfo { Seconds = Mathf.Max(1, _last.Seconds - elapsed), Turn = _last.Turn, Show = _last.Show }; Plugin.Log.LogInfo("After rewind: timer re-fired, " + info.Seconds.ToString("0") + " s left on turn " + info.Turn + " (show " + info.Show + ")"); _refiring = true; try { gs.OnTurnTimerUpdate(info); } finally { _refiring = false; } }
    /// <summary>
    /// Returns whether the game's handler runs: false only while a reset is pending or a GAME_RESET
    /// block is current or queued.
    /// </summary>
    internal static bool HoldTimerAcrossReset(GameState gs, Network.TurnTimerInfo info) { if (_refiring) return true; _last = info; _lastAt = Time.unscaledTime; if (!gs.IsResetGamePending() && !ResetQueued(gs)) return true; Plugin.Log.LogInfo("Timer for turn " + info.Turn + " (" + info.Seconds.ToString("0") + " s) held until the snapshot is applied"); return false; }
    static bool ResetQueued(GameState gs) { var pp = gs.GetPowerProcessor(); if (pp == null) return false; if (pp.GetCurrentTaskList()?.GetBlockType() == PegasusGame.HistoryBlock.Type.GAME_RESET) return true; var q = pp.GetPowerQueue(); if (q != null) for (int i = 0; i < q.Count; i++) if (q[i].GetBlockType() == PegasusGame.HistoryBlock.Type.GAME_RESET) return true; return false; }
    internal static void Forget() => _last = null;
  }

  /// <summary>
  /// Outside a local game each prefix returns true and the game's method runs as it is.
  /// </summary>
  [HarmonyPatch(typeof(global::GameState), "OnTurnTimerUpdate", new[] { typeof(Network.TurnTimerInfo) })]
  internal static class TimerAcrossReset { static bool Prefix(global::GameState __instance, Network.TurnTimerInfo info) => !ReplaySpeed.InLocalGame || RopeOnReplayClock.HoldTimerAcrossReset(__instance, info); }
  [HarmonyPatch(typeof(global::TurnTimer), "StartCountdownAnimsWhenBelowCapCoroutine")]
  internal static class RopeIgnition { static bool Prefix(global::TurnTimer __instance, ref System.Collections.IEnumerator __result) { if (!ReplaySpeed.InLocalGame) return true; __result = RopeOnReplayClock.IgniteOnReplayClock(__instance); return false; } }
  /// <summary>
  /// The game's method is skipped; only the tick counter is reset.
  /// </summary>
  [HarmonyPatch(typeof(global::TurnTimer), "StartCountdownAnims")]
  internal static class RopeBurn { static bool Prefix(global::TurnTimer __instance) { if (!ReplaySpeed.InLocalGame) return true; RopeOnReplayClock.ResetTickCounter(__instance); return false; } }
}
