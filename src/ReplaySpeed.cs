/*
 * Runs the replay's pace against a local server: a private clock that advances at the replay
 * speed, a pause that holds the client's power queue at top-level task lists, and a timed
 * time-scale boost for friendly plays. Update is meant to run each frame; it advances the clock,
 * clears all local state when no local game is connected, and reruns TimeScaleMgr when the
 * animation factor changes. Harmony patches feed it task-list starts, reset phases and queue
 * checks, multiply the client's timeScale by AnimationFactor, and point turn timers at Now in
 * place of realtimeSinceStartup.
 */
using System.Linq;
using Blizzard.T5.Core.Time;
using HarmonyLib;
using PegasusGame;
using UnityEngine;

namespace HsPuzzleBridge
{
    // The replay's clock, movement model and action boost
    internal static class ReplaySpeed
    {
        // Replay clock
        private static float _clock;
        /// <summary>
        /// _clock holds replay seconds on the same scale as realtimeSinceStartup, and _anchor is
        /// the clock value that server virtual time zero maps to once the first status notice
        /// arrives.
        /// </summary>
        private static bool _clockStarted;
        private static bool _anchored;
        private static float _anchor;

        /// <summary>
        /// Seeds the clock from real time on first read, so the patched timer methods get a
        /// sensible value even before Update has run.
        /// </summary>
        public static float Now
        {
            get
            {
                if (!_clockStarted)
                {
                    _clock = UnityEngine.Time.realtimeSinceStartup;
                    _clockStarted = true;
                }
                return _clock;
            }
        }

        public static bool InLocalGame
        {
            get { return LocalServer.Active && Network.Get() != null && Network.Get().IsConnectedToGameServer(); }
        }

        public static void Update()
        {
            if (!_clockStarted)
            {
                _clock = UnityEngine.Time.realtimeSinceStartup;
                _clockStarted = true;
            }
            bool local = InLocalGame;
            // Outside a local game the clock tracks real time; inside, it advances at Speed and
            // stands still while combat plays. Example: at Speed 0.5 and a 0.02 s frame the clock
            // gains 0.01 s.
            _clock += UnityEngine.Time.unscaledDeltaTime * (!local ? 1f : (ReplayControl.CombatPlaying ? 0f : Speed));
            // Leaving a local game drops the anchor and all settling, walk, rewind and hold state
            // and returns speed to 1, so the next session starts from scratch.
            if (!local)
            {
                _anchored = false;
                MoveSettling = false;
                BlockWalk = 0;
                Rewinding = false;
                _heldAt = -1;
                if (Speed != 1f)
                {
                    Set(1f);
                }
            }
            else
            {
                UpdateMoveSettling();
                UpdateRewinding();
            }
            // Clears an expired boost deadline; the factor comparison below then sees the drop
            // back to normal and reruns TimeScaleMgr.
            if (_actionBoostUntil >= 0f && !ActionBoosting)
            {
                _actionBoostUntil = -1f;
            }
            // Rerunning the client's time-scale update only when the factor differs from the last
            // applied one avoids doing it every frame.
            float factor = AnimationFactor;
            if (factor != _appliedFactor)
            {
                _appliedFactor = factor;
                RefreshTimeScale();
            }
        }

        // Replay movement
        private const GAME_TAG WalkPhaseTag = (GAME_TAG)1522;
        /// <summary>
        /// Timings in unscaled seconds: a move counts as visibly answered for 1 s, settling ends
        /// after 0.3 s idle, and it ends 15 s after the move regardless.
        /// </summary>
        private const float MoveAnswerSeconds = 1f;
        private const float IdleSeconds = 0.3f;
        private const float MoveSettleLimitSeconds = 15f;
        /// <summary>
        /// Walk count guessed by NoteMove before the move reply confirms it; zero means no guess is
        /// outstanding.
        /// </summary>
        private static int _walkAssumed;
        private static float _moveAt;
        private static float _idleSince = -1f;

        /// <summary>
        /// While true, HoldsQueue lets task lists through, so the result of a move plays out before
        /// the pause holds again.
        /// </summary>
        public static bool MoveSettling { get; private set; }

        /// <summary>
        /// During a walk phase (the tag below equal to 1) at sub-normal speed with a positive walk,
        /// it guesses that many visible blocks may play; otherwise it lets everything play until
        /// the replay goes idle.
        /// </summary>
        public static void NoteMove(int walk = 0)
        {
            if (!InLocalGame)
            {
                return;
            }
            _moveAt = UnityEngine.Time.unscaledTime;
            _idleSince = -1f;
            if (walk > 0 && Speed < 1f && GameState.Get()?.GetGameEntity()?.GetTag(WalkPhaseTag) == 1)
            {
                BlockWalk = _walkAssumed = walk;
                MoveSettling = false;
                return;
            }
            BlockWalk = _walkAssumed = 0;
            MoveSettling = true;
        }

        /// <summary>
        /// Visible blocks still allowed to start while paused; OnCombatBlockStart counts it down.
        /// </summary>
        public static int BlockWalk { get; private set; }

        public static void OnMoveReply(int walk)
        {
            if (!InLocalGame || Speed >= 1f)
            {
                return;
            }
            if (walk > 0)
            {
                // Corrects the guess by the reply's difference. Example: assumed 3, two blocks
                // already played so BlockWalk is 1, reply says 2: 1 - (3 - 2) = 0, clamped at 0.
                // With no guess the reply value is taken as is.
                BlockWalk = _walkAssumed > 0 ? Mathf.Max(0, BlockWalk - (_walkAssumed - walk)) : walk;
                _walkAssumed = 0;
                MoveSettling = false;
                return;
            }
            // A zero reply after a guess cancels the walk and falls back to settling until idle.
            if (_walkAssumed > 0)
            {
                BlockWalk = _walkAssumed = 0;
                MoveSettling = true;
            }
        }

        public static void OnCombatBlockStart(Network.HistBlockStart start)
        {
            // Skipped while seek draining, during a rewind before the reset completes, and for
            // invisible blocks; each remaining block is reported with its type and first entity
            // id, or 0 when it has none.
            if (start == null || SeekDrain.Draining || (Rewinding && !_resetComplete) || !IsVisibleBlock(start))
            {
                return;
            }
            ReplayControl.SendSilent(string.Format("blockat {0} {1}",
                (int)start.BlockType, start.Entities?.Count > 0 ? start.Entities[0] : 0));
            // When the count reaches zero, HoldsQueue again holds the next visible block.
            if (BlockWalk <= 0)
            {
                return;
            }
            BlockWalk--;
            if (BlockWalk == 0)
            {
                Plugin.Log.LogInfo(string.Format("Replay walk: played a {0} block; the next one waits", start.BlockType));
            }
        }

        /// <summary>
        /// Attacks and deaths always count. Other blocks count only when their first entity exists,
        /// has a card id, and is not a game, player or enchantment card; blocks without entities
        /// never do.
        /// </summary>
        private static bool IsVisibleBlock(Network.HistBlockStart start)
        {
            if (start.BlockType == HistoryBlock.Type.ATTACK || start.BlockType == HistoryBlock.Type.DEATHS)
            {
                return true;
            }
            if (start.Entities == null || start.Entities.Count == 0)
            {
                return false;
            }
            var entity = GameState.Get()?.GetEntity(start.Entities[0]);
            var type = entity?.GetCardType() ?? TAG_CARDTYPE.INVALID;
            return entity != null && !string.IsNullOrEmpty(entity.GetCardId())
                && type != TAG_CARDTYPE.GAME && type != TAG_CARDTYPE.PLAYER && type != TAG_CARDTYPE.ENCHANTMENT;
        }

        // Action boost
        private static float _actionBoostUntil = -1f;

        /// <summary>
        /// Measured in scaled Time.time, so the boost itself shortens the window in real seconds.
        /// </summary>
        public static bool ActionBoosting { get { return UnityEngine.Time.time < _actionBoostUntil; } }

        private const string ShopEnchant = "TB_BaconShop_8P_PlayerE";

        internal static void OnTaskListStart(PowerTaskList list)
        {
            // Only top-level, non-sub-spell block starts in a local game qualify, outside seek
            // draining and rewinds, and only when the configured boost exceeds 1.
            if (Plugin.ActionBoost.Value <= 1f || !InLocalGame || list == null || !list.IsStartOfBlock()
                || !OpenBlocks.IsTopLevel(list) || list.IsSubSpellTaskList() || SeekDrain.Draining || Rewinding)
            {
                return;
            }
            var gs = GameState.Get();
            // Walk blocks are dealt at normal.
            if (gs == null || (gs.GetGameEntity()?.GetTag(WalkPhaseTag) ?? 0) == 1)
            {
                return;
            }
            var start = list.GetBlockStart();
            var source = start?.Entities != null && start.Entities.Count > 0 ? gs.GetEntity(start.Entities[0]) : null;
            if (source == null)
            {
                return;
            }
            // A play of mine (not the hero button), or a shop enchant that moves a card of mine
            var cardId = source.GetCardId() ?? "";
            // A PLAY qualifies when its source is friendly and its card id does not end in
            // _Button; a TRIGGER qualifies when the source's card id starts with ShopEnchant and
            // its tasks move a friendly card.
            bool action = start.BlockType == HistoryBlock.Type.PLAY
                ? source.IsControlledByFriendlySidePlayer() && !cardId.EndsWith("_Button")
                : start.BlockType == HistoryBlock.Type.TRIGGER && cardId.StartsWith(ShopEnchant) && MovesFriendlyCard(gs, list);
            if (!action)
            {
                return;
            }
            // The deadline is set from now, so overlapping actions restart the window rather than
            // add to it.
            _actionBoostUntil = UnityEngine.Time.time + Plugin.ActionBoostSeconds.Value;
            RefreshTimeScale();
            Plugin.Log.LogInfo(string.Format("Action boost: {0} of {1}", start.BlockType, source.GetCardId()));
        }

        /// <summary>
        /// Scans this list and every list chained after it for a tag change that gives control to
        /// the friendly player or changes the zone of a friendly entity. With no friendly side
        /// player, side is -1 and only the zone test can match.
        /// </summary>
        private static bool MovesFriendlyCard(GameState gs, PowerTaskList list)
        {
            int side = gs.GetFriendlySidePlayer()?.GetPlayerId() ?? -1;
            for (PowerTaskList l = list; l != null; l = l.GetNext())
            {
                foreach (PowerTask task in l.GetTaskList())
                {
                    if (!(task.GetPower() is Network.HistTagChange ch))
                    {
                        continue;
                    }
                    if (ch.Tag == (int)GAME_TAG.CONTROLLER && ch.Value == side)
                    {
                        return true;
                    }
                    if (ch.Tag == (int)GAME_TAG.ZONE
                        && (gs.GetEntity(ch.Entity)?.IsControlledByFriendlySidePlayer() ?? false))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // The pause
        private static int _heldAt = -1;

        /// <summary>
        /// Holding applies only below normal speed and yields to settling, walks, seek draining,
        /// rewinds, and a pending seek whose pick is not yet sent; only top-level origin lists that
        /// are not sub-spells are held.
        /// </summary>
        public static bool HoldsQueue(PowerTaskList next)
        {
            if (!InLocalGame || Speed >= 1f || next == null)
            {
                return false;
            }
            if (MoveSettling || BlockWalk > 0 || SeekDrain.Draining || Rewinding)
            {
                return false;
            }
            if (ReplayControl.PendingMs >= 0f && !ReplayControl.PastPickSent)
            {
                return false;
            }
            if (!OpenBlocks.IsTopLevel(next) || !next.IsOrigin() || next.IsSubSpellTaskList())
            {
                return false;
            }
            // In a walk phase, loose lists and invisible blocks pass, so only a visible block
            // stops the replay.
            if (GameState.Get()?.GetGameEntity()?.GetTag(WalkPhaseTag) == 1)
            {
                var start = next.IsStartOfBlock() ? next.GetBlockStart() : null;
                if (start == null || !IsVisibleBlock(start))
                {
                    return false;
                }
            }
            // _heldAt remembers the last held list id (-1 for none), so each held list is logged
            // once and not on every queue check.
            if (_heldAt != next.GetId())
            {
                _heldAt = next.GetId();
                Plugin.Log.LogInfo(string.Format("Replay paused: holding task list {0} ({1})",
                    next.GetId(), next.IsStartOfBlock() ? next.GetBlockType().ToString() : "loose"));
            }
            return true;
        }

        /// <summary>
        /// Settling ends after 0.3 s with no visible cause: a move younger than 1 s, a rewind, a
        /// seek drain, or queued task lists. Example: move at t=10, tasks run until 12.0, idle from
        /// 12.0, settled at 12.3; a stream that never idles still ends after 25.
        /// </summary>
        private static void UpdateMoveSettling()
        {
            if (!MoveSettling)
            {
                return;
            }
            float now = UnityEngine.Time.unscaledTime;
            bool causeVisible = (now - _moveAt < MoveAnswerSeconds) || Rewinding || SeekDrain.Draining
                                || (GameState.Get()?.GetPowerProcessor()?.HasTaskLists() ?? false);
            if (causeVisible)
            {
                _idleSince = -1f;
            }
            else if (_idleSince < 0f)
            {
                _idleSince = now;
            }
            if ((_idleSince >= 0f && now - _idleSince >= IdleSeconds) || now - _moveAt > MoveSettleLimitSeconds)
            {
                MoveSettling = false;
            }
        }

        // The rewind replay
        private static bool _resetComplete;
        private static float _resetStartedAt;
        private static float _resetCompleteAt;
        private const float RevealLimitSeconds = 2f;
        private const float RewindLimitSeconds = 10f;
        /// <summary>
        /// Reads the reset controller's static hide-screen spell by reflection; a null value ends
        /// rewinding in UpdateRewinding.
        /// </summary>
        private static readonly AccessTools.FieldRef<Spell> HideScreen =
            AccessTools.StaticFieldRefAccess<Spell>(AccessTools.Field(typeof(ResetGameSpellController), "s_hideScreenSpellInstance"));

        /// <summary>
        /// Set at REGISTERING_RESET; COMPLETE only records its time, and UpdateRewinding decides
        /// when rewinding ends.
        /// </summary>
        public static bool Rewinding { get; private set; }

        internal static void OnResetPhase(GameState.ResetGamePhase phase)
        {
            if (!InLocalGame)
            {
                return;
            }
            if (phase == GameState.ResetGamePhase.REGISTERING_RESET)
            {
                Rewinding = true;
                _resetComplete = false;
                _resetStartedAt = UnityEngine.Time.unscaledTime;
            }
            else if (phase == GameState.ResetGamePhase.COMPLETE)
            {
                _resetComplete = true;
                _resetCompleteAt = UnityEngine.Time.unscaledTime;
            }
        }

        /// <summary>
        /// Rewinding ends 10 s after the reset began even without COMPLETE; after COMPLETE it ends
        /// once the cover spell is gone or 2 s have passed. A failed read is logged and treated as
        /// no cover.
        /// </summary>
        private static void UpdateRewinding()
        {
            if (!Rewinding)
            {
                return;
            }
            if (UnityEngine.Time.unscaledTime - _resetStartedAt > RewindLimitSeconds)
            {
                Plugin.Log.LogWarning("Rewind wipe: no RESET_COMPLETE within " + RewindLimitSeconds + " s; back to the replay speed");
                Rewinding = false;
                return;
            }
            if (!_resetComplete)
            {
                return;
            }
            Spell cover = null;
            try { cover = HideScreen.Invoke(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Rewind cover: " + e.Message); }
            if (cover == null || UnityEngine.Time.unscaledTime - _resetCompleteAt > RevealLimitSeconds)
            {
                Rewinding = false;
            }
        }

        // Anchored on the first notice, afterwards eased by each later one
        public static void OnServerStatus(float speed, float vtMs)
        {
            // vtMs is server virtual time in milliseconds. The first notice fixes _anchor so
            // anchor plus vt equals the current clock; later ones set the clock to anchor plus vt.
            // Example: clock 100 s, vt 4000 gives anchor 96; a later vt 9000 sets the clock to
            // 105. Jumps over 0.25 s are logged.
            if (!_anchored)
            {
                _anchor = Now - vtMs / 1000f;
                _anchored = true;
            }
            else
            {
                float target = _anchor + vtMs / 1000f;
                if (Mathf.Abs(target - _clock) > 0.25f)
                {
                    Plugin.Log.LogInfo(string.Format("Replay clock {0}{1:0.0}s (vt {2:0.0}s)",
                        target > _clock ? "+" : "", target - _clock, vtMs / 1000f));
                }
                _clock = target;
            }
            Set(speed);
        }

        public static void Set(float speed)
        {
            // Near-equal speeds are ignored, so repeated notices with the same speed neither log
            // nor rerun the time scale.
            if (Mathf.Approximately(speed, Speed))
            {
                return;
            }
            Speed = speed;
            Plugin.Log.LogInfo(string.Format("Replay speed -> {0:0.##} (client timeScale x{1:0.##})", speed, AnimationFactor));
            RefreshTimeScale();
        }

        /// <summary>
        /// Invoking the client's own update makes it recompute timeScale, after which the
        /// ScaleAnimations postfix multiplies in the current factor.
        /// </summary>
        private static readonly System.Reflection.MethodInfo TimeScaleUpdate =
            AccessTools.Method(typeof(TimeScaleMgr), "Update");
        private static float _appliedFactor = 1f;

        public static void RefreshTimeScale()
        {
            try { TimeScaleUpdate?.Invoke(TimeScaleMgr.Get(), null); }
            catch (System.Exception e) { Plugin.Log.LogWarning("TimeScaleMgr.Update: " + e.Message); }
        }

        /// <summary>
        /// Checked in order: outside local games 1; seek draining uses the drain scale; rewinds run
        /// at least 3x; a pending seek before its pick at least 4x; otherwise speeds below 1
        /// animate at normal rate and faster ones at Speed, times any boost. Example: Speed 0.5
        /// with boost 2 gives 2; Speed 2 with boost 2 gives 4.
        /// </summary>
        public static float AnimationFactor
        {
            get
            {
                if (!InLocalGame)
                {
                    return 1f;
                }
                if (SeekDrain.Draining)
                {
                    return SeekDrain.DrainTimeScale;
                }
                if (Rewinding)
                {
                    return Mathf.Max(RewindTimeScale, Speed);
                }
                if (ReplayControl.PendingMs >= 0f && !ReplayControl.PastPickSent)
                {
                    return Mathf.Max(PickWithSeekPending, Speed);
                }
                float action = ActionBoosting ? Plugin.ActionBoost.Value : 1f;
                return (Speed >= 1f ? Speed : 1f) * action;
            }
        }
        public const float RewindTimeScale = 3f;
        public const float PickWithSeekPending = 4f;

        /// <summary>
        /// Changed only through Set; values below 1 slow the clock, not animations, and enable the
        /// pause.
        /// </summary>
        public static float Speed { get; private set; } = 1f;
    }

    // Task lists still open when history arrives: their children count as top level
    [HarmonyPatch(typeof(PowerProcessor), "OnPowerHistory")]
    internal static class OpenBlocks
    {
        /// <summary>
        /// Origins of task lists found open on the previous stack when history arrived; IsTopLevel
        /// treats their direct children as top level.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<PowerTaskList> Ambient = new System.Collections.Generic.HashSet<PowerTaskList>();

        public static bool IsTopLevel(PowerTaskList list)
        {
            var parent = list.GetParent();
            return parent == null || Ambient.Contains(parent);
        }
        private static readonly AccessTools.FieldRef<PowerProcessor, System.Collections.Generic.Stack<PowerTaskList>> Previous =
            AccessTools.FieldRefAccess<PowerProcessor, System.Collections.Generic.Stack<PowerTaskList>>("m_previousStack");

        /// <summary>
        /// Outside a local server the set is emptied. When nothing is open or queued it is cleared;
        /// otherwise the origin of every list on m_previousStack is added, and entries stay until
        /// such a clear.
        /// </summary>
        private static void Postfix(PowerProcessor __instance)
        {
            if (!LocalServer.Active)
            {
                Ambient.Clear();
                return;
            }
            var stack = Previous(__instance);
            if (stack == null)
            {
                return;
            }
            // Nothing open at all: the last tasks have closed (game reset, game over)
            if (stack.Count == 0 && !__instance.HasTaskLists())
            {
                Ambient.Clear();
                return;
            }
            foreach (PowerTaskList open in stack)
            {
                Ambient.Add(open.GetOrigin());
            }
        }
    }

    // The action boost, checked as each task list starts
    [HarmonyPatch(typeof(PowerProcessor), "StartCurrentTaskList")]
    internal static class ActionBoostStart
    {
        private static readonly AccessTools.FieldRef<PowerProcessor, PowerTaskList> Current =
            AccessTools.FieldRefAccess<PowerProcessor, PowerTaskList>("m_currentTaskList");

        /// <summary>
        /// Each hook is guarded on its own, so a failure in the boost check cannot skip the block
        /// report; a list that is not a block start passes null, which OnCombatBlockStart ignores.
        /// </summary>
        private static void Prefix(PowerProcessor __instance)
        {
            var list = Current(__instance);
            try { ReplaySpeed.OnTaskListStart(list); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Action boost: " + e.Message); }
            try { if (ReplaySpeed.InLocalGame) ReplaySpeed.OnCombatBlockStart(list != null && list.IsStartOfBlock() ? list.GetBlockStart() : null); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Block start: " + e.Message); }
        }
    }

    // A rewind's closing wipe through the rewind clock, start to finish
    [HarmonyPatch(typeof(GameState), "SetGameResetState")]
    internal static class RewindWipeSpeed
    {
        private static void Postfix(GameState.ResetGamePhase resetGamePhase)
        {
            ReplaySpeed.OnResetPhase(resetGamePhase);
        }
    }

    // The pause: the server's next task lists held, queued
    [HarmonyPatch(typeof(GameState), "CanProcessPowerQueue")]
    internal static class PauseHoldsEvents
    {
        /// <summary>
        /// Only ever narrows an allowed result: when processing would go ahead and HoldsQueue holds
        /// the head of the queue, processing is refused; an exception leaves the original answer.
        /// </summary>
        private static void Postfix(GameState __instance, ref bool __result)
        {
            if (!__result)
            {
                return;
            }
            try
            {
                var queue = __instance.GetPowerProcessor()?.GetPowerQueue();
                if (queue != null && queue.Count > 0 && ReplaySpeed.HoldsQueue(queue.Peek()))
                {
                    __result = false;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Pause hold: " + e.Message); }
        }
    }

    // The animation factor, after the client has set it
    [HarmonyPatch(typeof(TimeScaleMgr), "Update")]
    internal static class ScaleAnimations
    {
        /// <summary>
        /// Multiplies the timeScale the client has just set; a factor of 1 leaves it untouched.
        /// </summary>
        private static void Postfix()
        {
            float factor = ReplaySpeed.AnimationFactor;
            if (factor != 1f)
            {
                UnityEngine.Time.timeScale *= factor;
            }
        }
    }

    // Turn timer and duration bar on the replay clock, not a stale anchor
    [HarmonyPatch]
    internal static class TimersOnReplayClock
    {
        private static readonly System.Reflection.MethodInfo Realtime = AccessTools.PropertyGetter(typeof(UnityEngine.Time), "realtimeSinceStartup");
        private static readonly System.Reflection.MethodInfo ReplayNow = AccessTools.PropertyGetter(typeof(ReplaySpeed), "Now");

        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(GameState), "OnTurnTimerUpdate");
            yield return AccessTools.Method(typeof(GameState), "OnTurnChanged_TurnTimer");
            yield return AccessTools.Method(typeof(TurnTimer), "ComputeCountdownRemainingSec");
            yield return AccessTools.Method(typeof(MulliganTimer), "ComputeCountdownRemainingSec");
        }

        /// <summary>
        /// Each call to realtimeSinceStartup's getter is redirected to ReplaySpeed.Now, a static
        /// getter also returning float, so the stack stays balanced; a target with no such call is
        /// logged.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase original)
        {
            int swapped = 0;
            foreach (var insn in instructions)
            {
                if (insn.Calls(Realtime))
                {
                    insn.opcode = System.Reflection.Emit.OpCodes.Call;
                    insn.operand = ReplayNow;
                    swapped++;
                }
                yield return insn;
            }
            if (swapped == 0)
            {
                Plugin.Log.LogWarning("Timer patch: no realtimeSinceStartup read found in " + original.DeclaringType?.Name + "." + original.Name);
            }
        }
    }
}
