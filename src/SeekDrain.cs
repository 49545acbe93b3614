/*
 * Acts only in a local game, and only when an incoming power list holds a GAME_RESET block start.
 * Prefix then empties the power processor's open-block stacks and cancels leftover choices. It
 * marks every task from the first queued reset onward as complete and, if work is still queued and
 * no drain is running, turns Draining on and asks ReplaySpeed to refresh the time scale. Update
 * turns Draining off once the reset is current, nothing is left, the game is gone or five unscaled
 * seconds pass. While Draining is on, SkipControllerVisuals finishes spell controllers without
 * running them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace HsPuzzleBridge
{
    // Seeking opens a game on a snapshot: a GAME_RESET block arrives while the old timeline may still be queued.
    // The old timeline's open blocks, choices and stale resets are dropped, and whatever is still queued is
    // drained at high speed with the spell visuals skipped.
    [HarmonyPatch(typeof(GameState), "OnPowerHistory")]
    internal static class SeekDrain
    {
        public const float DrainTimeScale = 50f;
        /// <summary>
        /// Compared against Time.unscaledTime, so the five-second cap is real time and is not
        /// shortened by the raised time scale.
        /// </summary>
        private const float DrainLimitSeconds = 5f;
        /// <summary>
        /// Counts the controllers SkipControllerVisuals finished during the current drain; reset to
        /// 0 when a drain starts and used only in the log lines.
        /// </summary>
        private static int _skipped;
        /// <summary>
        /// Unscaled time at which the current drain began; Update measures the timeout from it.
        /// </summary>
        private static float _drainStarted;

        /// <summary>
        /// Set only in Prefix and cleared only in Update; SkipControllerVisuals reads it for every
        /// controller.
        /// </summary>
        public static bool Draining { get; private set; }

        /// <summary>
        /// A null list gives false; packets other than a block start are ignored, and the first
        /// GAME_RESET start found ends the scan.
        /// </summary>
        private static bool ContainsGameReset(List<Network.PowerHistory> powerList)
        {
            if (powerList == null) return false;
            foreach (var packet in powerList)
                if (packet is Network.HistBlockStart start && start.BlockType == PegasusGame.HistoryBlock.Type.GAME_RESET)
                    return true;
            return false;
        }

        private static void Prefix(GameState __instance, List<Network.PowerHistory> powerList)
        {
            if (!ReplaySpeed.InLocalGame || !ContainsGameReset(powerList)) return;
            // The cleanup steps run on every snapshot, even while a drain is already running, so
            // each newer snapshot discards the leftovers of the one before it.
            CloseOldBlocks(__instance);
            DropOldChoices(__instance);
            // Wrapped because it reaches private fields by name; a failure is logged and the drain
            // check below still runs.
            try { SkipStaleResets(__instance); }
            catch (Exception ex) { Plugin.Log.LogWarning("Jump snapshot: could not withdraw the stale snapshot: " + ex); }
            // A running drain is not restarted, so its start time and skip count carry over; with
            // nothing left to process there is nothing to drain.
            if (Draining || !__instance.HasPowersToProcess()) return;
            // The count falls back to 0 when the processor or its queue is missing.
            Plugin.Log.LogInfo($"Jump snapshot arrived with {__instance.GetPowerProcessor()?.GetPowerQueue()?.Count ?? 0} task list(s) still queued: draining");
            _skipped = 0;
            _drainStarted = Time.unscaledTime;
            Draining = true;
            // Called after Draining is set, so the refresh runs with the drain already on.
            ReplaySpeed.RefreshTimeScale();
        }

        /// <summary>
        /// Looked up once; the call in DropOldChoices is guarded by a try, so a failed lookup only
        /// produces a warning there.
        /// </summary>
        private static readonly MethodInfo CancelChoices = AccessTools.Method(typeof(ChoiceCardMgr), "CancelChoices");

        // Called in place of a spell controller's own run, so its task list counts as finished.
        private static readonly MethodInfo FinishedTaskList = AccessTools.Method(typeof(SpellController), "OnFinishedTaskList");
        /// <summary>
        /// Invoked right after OnFinishedTaskList when a controller's visuals are skipped.
        /// </summary>
        private static readonly MethodInfo Finished = AccessTools.Method(typeof(SpellController), "OnFinished");

        /// <summary>
        /// These refs read and write PowerProcessor's private stacks in place, so clearing them
        /// changes the processor's live state.
        /// </summary>
        private static readonly AccessTools.FieldRef<PowerProcessor, Stack<PowerTaskList>> OpenBlocks =
            AccessTools.FieldRefAccess<PowerProcessor, Stack<PowerTaskList>>("m_previousStack");
        private static readonly AccessTools.FieldRef<PowerProcessor, Stack<PowerTaskList>> SubSpellOrigins =
            AccessTools.FieldRefAccess<PowerProcessor, Stack<PowerTaskList>>("m_subSpellOriginStack");
        private static readonly AccessTools.FieldRef<PowerProcessor, Stack<List<PowerTaskList>>> Deferred =
            AccessTools.FieldRefAccess<PowerProcessor, Stack<List<PowerTaskList>>>("m_deferredStack");
        /// <summary>
        /// Called with false in CloseOldBlocks to merge one deferred level at a time.
        /// </summary>
        private static readonly MethodInfo EnqueueDeferred = AccessTools.Method(typeof(PowerProcessor), "EnqueueDeferredTaskLists");

        /// <summary>
        /// Task lists are not removed from the queue: their tasks are marked complete, so the queue
        /// keeps its shape while the stale reset's controller sees AreTasksComplete and
        /// SkipControllerVisuals skips it.
        /// </summary>
        private static void SkipStaleResets(GameState gs)
        {
            var pp = gs.GetPowerProcessor();
            var queue = pp?.GetPowerQueue();
            if (queue == null) return;

            // Everything from the first queued reset on belongs to a snapshot that the new one replaces.
            var first = -1;
            // The loop stops at the first match; for queue block types PLAY, GAME_RESET, ATTACK,
            // GAME_RESET, first is 1 and lists 1 to 3 are stale, so lists ends at 3.
            for (int i = 0; i < queue.Count && first < 0; i++)
                if (queue[i].GetBlockType() == PegasusGame.HistoryBlock.Type.GAME_RESET) first = i;
            if (first < 0) return;

            // Collected so the pending reset and the parked entries can be matched against exactly
            // these tasks; tasks.Count counts distinct tasks.
            var tasks = new HashSet<PowerTask>();
            int lists = 0;
            for (int i = first; i < queue.Count; i++, lists++)
                foreach (var task in queue[i].GetTaskList())
                {
                    tasks.Add(task);
                    // Tasks already completed are left untouched.
                    if (!task.IsCompleted()) task.SetCompleted(true);
                }

            // A pending real-time reset that came from those tasks is withdrawn.
            var pendingReset = HarmonyLib.Traverse.Create(gs).Field("m_realTimeResetGame").GetValue<Network.HistResetGame>();
            bool withdrawReset = false;
            if (pendingReset != null)
                foreach (var task in tasks)
                    if (task.GetPower() == pendingReset) { gs.SetResetGameToNull(); withdrawReset = true; break; }

            // Parked real-time tasks of the stale lists are dropped; the rest are queued again in their order.
            var parked = HarmonyLib.Traverse.Create(pp).Field("m_delayedRealTimeTasks");
            var keep = new List<object>();
            int dropped = 0;
            foreach (var entry in parked.GetValue<System.Collections.IEnumerable>())
            {
                var task = HarmonyLib.Traverse.Create(entry).Field("m_powerTask").GetValue<PowerTask>();
                // Entries without a power task are kept.
                if (task != null && tasks.Contains(task)) dropped++;
                else keep.Add(entry);
            }
            // The queue is rebuilt only when something was dropped; kept entries go back in the
            // order they were enumerated, so their relative order is preserved.
            if (dropped > 0)
            {
                parked.Method("Clear").GetValue();
                foreach (var entry in keep) parked.Method("Enqueue", entry).GetValue();
            }

            // Runs only when a stale reset was withdrawn.
            if (withdrawReset) pp.FlushDelayedRealTimeTasks();

            Plugin.Log.LogInfo($"Jump snapshot: a newer one arrived; {lists} stale task list(s) ({tasks.Count} tasks) will be skipped" +
                (withdrawReset ? ", the stale real-time reset withdrawn" : "") +
                (dropped > 0 ? $", {dropped} parked real-time task(s) dropped" : ""));
        }

        // Blocks the previous timeline left open are closed, so the snapshot starts at the top level.
        private static void CloseOldBlocks(GameState gs)
        {
            var pp = gs.GetPowerProcessor();
            if (pp == null) return;
            // With no open blocks nothing is touched, including the sub-spell origin and deferred
            // stacks.
            var stack = OpenBlocks(pp);
            if (stack == null || stack.Count == 0) return;

            var closed = stack.Count;
            stack.Clear();
            // Sub-spell origins are cleared together with the open blocks they belong to.
            SubSpellOrigins(pp)?.Clear();

            var deferred = Deferred(pp);
            // Repeats until at most one deferred level remains, leaving the bottom level; the loop
            // ends only because each call shrinks the stack.
            while (deferred != null && deferred.Count > 1)
                EnqueueDeferred.Invoke(pp, new object[] { false });
            Plugin.Log.LogInfo($"Jump snapshot: {closed} block(s) of the old timeline were still open; closed so the snapshot starts at the top level");
        }

        // A choice left on screen and the choice packets of the old timeline are dropped.
        private static void DropOldChoices(GameState gs)
        {
            var mgr = ChoiceCardMgr.Get();
            if (mgr != null && mgr.HasChoices())
            {
                try
                {
                    // Invoke wraps errors thrown inside the method in a TargetInvocationException,
                    // which is why the warning prefers InnerException's message.
                    CancelChoices.Invoke(mgr, null);
                    Plugin.Log.LogInfo("Jump snapshot: cancelled the choice on screen");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Jump snapshot: could not cancel the choice on screen: " + (ex.InnerException?.Message ?? ex.Message));
                }
            }
            try
            {
                var state = HarmonyLib.Traverse.Create(gs);
                // Both counts are read through a Count property, so the fields' concrete
                // collection types don't matter here.
                int open = state.Field("m_choicesMap").Property("Count").GetValue<int>();
                int queued = state.Field("m_queuedChoices").Property("Count").GetValue<int>();
                // Chosen entities are cleared only when there was an open or queued choice.
                if (open == 0 && queued == 0) return;
                state.Field("m_choicesMap").Method("Clear").GetValue();
                state.Field("m_queuedChoices").Method("Clear").GetValue();
                state.Field("m_chosenEntities").Method("Clear").GetValue();
                Plugin.Log.LogInfo($"Jump snapshot: dropped {open} open and {queued} queued choice packet(s) of the old timeline");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Jump snapshot: could not clear GameState's choices: " + ex.Message);
            }
        }

        // True while the reset is the current task list and no further reset waits in the queue.
        private static bool ResetIsCurrent()
        {
            // Uses the current GameState instead of a passed instance, so Update and the
            // controller patch can call it.
            var pp = GameState.Get()?.GetPowerProcessor();
            var current = pp?.GetCurrentTaskList();
            // Example: with GAME_RESET current and only a PLAY list queued, the result is true; if
            // a GAME_RESET list is also queued, a newer snapshot waits, so the result is false.
            if (current == null || current.GetBlockType() != PegasusGame.HistoryBlock.Type.GAME_RESET) return false;
            var queue = pp.GetPowerQueue();
            if (queue != null)
                for (int i = 0; i < queue.Count; i++)
                    if (queue[i].GetBlockType() == PegasusGame.HistoryBlock.Type.GAME_RESET) return false;
            return true;
        }

        public static void Update()
        {
            if (!Draining) return;
            var gs = GameState.Get();
            // Measured in unscaled time, so the 50x scale during a drain does not bring the limit
            // closer.
            bool timedOut = Time.unscaledTime - _drainStarted > DrainLimitSeconds;
            // A missing game also counts as done, so Update never keeps draining without a
            // GameState.
            bool done = gs == null || ResetIsCurrent() || !gs.HasPowersToProcess();
            // Leaving the local game ends the drain too, and the time scale is refreshed in every
            // case.
            if (!ReplaySpeed.InLocalGame || done || timedOut)
            {
                if (timedOut)
                    Plugin.Log.LogWarning($"Drain gave up after {DrainLimitSeconds:0} s (skipped {_skipped} spell controller(s)); " +
                        $"queue {gs?.GetPowerProcessor()?.GetPowerQueue()?.Count}, current {gs?.GetPowerProcessor()?.GetCurrentTaskList()?.GetBlockType()}");
                else
                    Plugin.Log.LogInfo($"Drain done: skipped {_skipped} spell controller(s)");
                Draining = false;
                ReplaySpeed.RefreshTimeScale();
            }
        }

        // In a local game a stuck client does not reconnect; the blocking spells are dropped instead.
        [HarmonyPatch(typeof(GameState), "ReconnectIfStuck")]
        private static class NoStuckReconnect
        {
            /// <summary>
            /// Floor of the stuck time before the blocking spells are dropped, whatever the game
            /// setup asks for.
            /// </summary>
            private const float StuckSeconds = 25f;

            private static bool Prefix(GameState __instance, ref bool __result)
            {
                if (!ReplaySpeed.InLocalGame) return true;
                var state = HarmonyLib.Traverse.Create(__instance);
                float stuck = state.Field("m_reconnectIfStuckTimer").GetValue<float>();
                uint limit = 0;
                // Any failure reading the setup leaves the limit at 0, and the 25 s floor then
                // applies.
                try { limit = GameMgr.Get()?.GetGameSetup()?.DisconnectWhenStuckSeconds ?? 0; }
                catch { }
                // Example: a setup limit of 10 gives a threshold of 25 s; a limit of 60 gives 60
                // s. Below it, ReconnectIfStuck is skipped and reports false.
                if (stuck < Mathf.Max(limit, StuckSeconds))
                {
                    __result = false;
                    return false;
                }
                string causes = "?";
                // If the cause text can't be built, the log shows "?".
                try { causes = state.Method("BuildServerBlockingCausesString").GetValue<string>(); }
                catch { }
                var spells = state.Field("m_serverBlockingSpells").GetValue<List<Spell>>();
                var controllers = state.Field("m_serverBlockingSpellControllers").GetValue<List<SpellController>>();
                Plugin.Log.LogWarning($"Replay: the client was stuck for {stuck:0} s on {spells?.Count} spell(s), {controllers?.Count} controller(s) and " +
                    "would reconnect; dropped instead. Cause: " + causes);
                // The blocking lists are emptied in place, and the timer is reset so the next
                // stuck period is counted from zero.
                spells?.Clear();
                controllers?.Clear();
                state.Field("m_reconnectIfStuckTimer").SetValue(0f);
                // The original method is skipped in this branch too, so no reconnect is started.
                __result = false;
                return false;
            }
        }

        // While draining, and for a reset whose tasks are already complete, the controller is finished without its visuals.
        [HarmonyPatch(typeof(SpellController), "DoPowerTaskList")]
        private static class SkipControllerVisuals
        {
            private static bool Prefix(SpellController __instance)
            {
                // True for a reset controller whose task list SkipStaleResets already marked
                // complete; this holds even when no drain is running.
                bool staleReset = __instance is ResetGameSpellController
                    && (__instance.GetPowerTaskList()?.AreTasksComplete() ?? false);
                // Otherwise the controller runs normally unless a drain is on and the new reset is
                // not yet current; once it is, its controller and later ones run with their
                // visuals.
                if (!staleReset && (!Draining || ResetIsCurrent())) return true;
                try
                {
                    // Both finish callbacks run, task list first, so the controller counts as done
                    // without playing its spell.
                    FinishedTaskList.Invoke(__instance, null);
                    Finished.Invoke(__instance, null);
                    if (staleReset) Plugin.Log.LogInfo("Stale reset skipped");
                    else _skipped++;
                    return false;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Drain: could not skip " + __instance.GetType().Name + ": " + (ex.InnerException?.Message ?? ex.Message));
                    // If the callbacks fail, the controller runs normally rather than being left
                    // unfinished.
                    return true;
                }
            }
        }
    }
}
