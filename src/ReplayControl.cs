/*
 * Sends text commands to a replay server over one UDP client, created on the first send, and turns
 * the server's replies into state that the HUD and the replay speed code read. Each Update call
 * inside a local game maps keys to commands, batches step presses, watches a combat tag for the
 * end of a battle, sends `pastpick` once per game and polls `status` every five seconds. Outside a
 * local game it clears that per-game state instead. Replies arrive on the socket's callback
 * thread, wait in a concurrent queue and are drained in Update, where they are routed by prefix to
 * the timeline, the library or Apply. Any send or receive failure closes the client, so the next
 * Send opens a new one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace HsPuzzleBridge
{
    // Talks to the replay server over UDP and caches the latest `status` reply for the HUD.
    internal static class ReplayControl
    {
        /// <summary>
        /// Poll interval for `status`; user commands and `combatdone` also push the next poll this
        /// far out.
        /// </summary>
        private const float SyncIntervalSeconds = 5f;
        // Step presses closer together than this are sent as one batch.
        public const float BatchSeconds = 0.35f;

        /// <summary>
        /// Set by the first Send and cleared by Reset, which can run on the receive callback
        /// thread.
        /// </summary>
        private static UdpClient _udp;
        /// <summary>
        /// Filled on the socket callback thread and emptied only in Update, hence the concurrent
        /// queue.
        /// </summary>
        private static readonly ConcurrentQueue<string> Replies = new ConcurrentQueue<string>();
        /// <summary>
        /// Step, Total and CombatPlaying hold the last `step`, `total` and `combat` fields that
        /// Apply parsed.
        /// </summary>
        public static int Step { get; private set; }
        public static int Total { get; private set; }
        public static bool CombatPlaying { get; private set; }
        // The pending and last shown delay the server reported, and when the latter was read, for the HUD.
        public static float PendingMs { get; private set; } = -1f;
        public static float ShownMs { get; private set; }
        public static float ShownAt { get; private set; }
        public static bool PastPickSent => _pastPickSent;

        /// <summary>
        /// User commands whose reply text should reach the HUD; each non-field reply decrements it,
        /// and it is never left below zero.
        /// </summary>
        private static int _userCommandsAwaitingReply;
        private static bool _wasInLocalGame;
        /// <summary>
        /// The combat tag's value on the previous call, so a change from 1 to 0 can be seen.
        /// </summary>
        private static int _lastCombatPhase;
        private static bool _pastPickSent;
        private static float _nextSync;
        /// <summary>
        /// Net step count not yet sent: forward presses add and back presses subtract, so Enter,
        /// Enter, Backspace leaves 1.
        /// </summary>
        private static int _pendingSteps;
        private static float _lastStepPress;
        // Last commands sent, for bug report triage.
        private static readonly Queue<(float time, string cmd)> Recent = new Queue<(float, string)>();
        private const int KeptCommands = 10;
        /// <summary>
        /// Update treats this tag's value 1 as combat running and 0 as no combat.
        /// </summary>
        private const GAME_TAG CombatPhaseTag = (GAME_TAG)1522;

        /// <summary>
        /// Newest first, with ages rounded to whole seconds: a command sent at 100.2 and read at
        /// 112.9 shows as "13 s ago".
        /// </summary>
        public static string[] RecentCommands()
        {
            var now = Time.unscaledTime;
            return Recent.Reverse().Select(c => $"{Mathf.RoundToInt(now - c.time)} s ago: {c.cmd}").ToArray();
        }

        public static void SendUser(string cmd)
        {
            // Counted before sending, so the reply finds the counter already raised.
            Interlocked.Increment(ref _userCommandsAwaitingReply);
            Send(cmd);
            // The keypress is its own feedback, so the next poll can wait a while.
            _nextSync = Time.unscaledTime + SyncIntervalSeconds;
        }

        // Commands that aren't the player's input, so their replies aren't shown.
        public static void SendSilent(string cmd) => Send(cmd);

        // Enter/Backspace step one move forward/back; presses are batched and sent from Update.
        public static void QueueSteps(int n)
        {
            // Repeated presses accumulate and restart the batch timer.
            _pendingSteps += n;
            _lastStepPress = Time.unscaledTime;
            // A total of 2 gives "Replay: forward 2 steps", -1 gives "Replay: back 1 step", and
            // presses that cancel out give "no step".
            var message = _pendingSteps == 0
                ? "Replay: no step"
                : $"Replay: {(_pendingSteps > 0 ? "forward" : "back")} {Math.Abs(_pendingSteps)} step{(Math.Abs(_pendingSteps) == 1 ? "" : "s")}";
            // A HUD failure is only logged, so the press still counts.
            try { UIStatus.Get()?.AddInfo(message); }
            catch (Exception e) { Plugin.Log.LogWarning($"UIStatus: {e.Message}"); }
        }

        public static void Update()
        {
            var inLocalGame = ReplaySpeed.InLocalGame;
            if (inLocalGame)
            {
                string cmd = null;
                // The else-if chain handles at most one key per call; only the speed keys produce
                // a command here, while the others act directly.
                if (Input.GetKeyDown(KeyCode.KeypadPlus) || Input.GetKeyDown(KeyCode.Equals)
                    || Input.GetKeyDown(KeyCode.Plus)) cmd = "faster";
                else if (Input.GetKeyDown(KeyCode.KeypadMinus)
                    || Input.GetKeyDown(KeyCode.Minus)) cmd = "slower";
                else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) QueueSteps(1);
                else if (Input.GetKeyDown(KeyCode.Backspace)) QueueSteps(-1);
                else if (Input.GetKeyDown(KeyCode.LeftArrow))
                {
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) ReplayTimeline.PreviousTurn();
                    else ReplayTimeline.PreviousEvent();
                }
                else if (Input.GetKeyDown(KeyCode.RightArrow))
                {
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) ReplayTimeline.NextTurn();
                    else ReplayTimeline.NextEvent();
                }
                else if (Input.GetKeyDown(KeyCode.Space)) ReplayTimeline.TogglePause();
                // The batch goes out only after BatchSeconds without a press and never on a call
                // that already has a speed command: presses at 10.0 and 10.2 send "step 2" at
                // 10.55 or later.
                if (cmd == null && _pendingSteps != 0 && Time.unscaledTime - _lastStepPress >= BatchSeconds)
                {
                    cmd = $"step {_pendingSteps}";
                    // Only forward steps count as moves.
                    ReplaySpeed.NoteMove(_pendingSteps > 0 ? _pendingSteps : 0);
                    // Cleared once sent, so the next press starts a new batch.
                    _pendingSteps = 0;
                }
                // A missing game state or entity reads as 0.
                var phase = GameState.Get()?.GetGameEntity()?.GetTag(CombatPhaseTag) ?? 0;
                // A change from 1 to 0 counts as the end of combat, except while SeekDrain is
                // draining or ReplaySpeed is rewinding.
                var finishedCombat = _lastCombatPhase == 1 && phase == 0 && !SeekDrain.Draining && !ReplaySpeed.Rewinding;
                _lastCombatPhase = phase;
                // Tell the server once the game is past its begin phases and the mulligan is gone,
                // derived from the client's own state.
                if (!_pastPickSent)
                {
                    var gameState = GameState.Get();
                    if (gameState != null && gameState.IsPastBeginPhase() && !gameState.IsMulliganManagerActive())
                    {
                        // The flag is set before sending, so `pastpick` goes out once per local
                        // game even if the send fails; leaving the game clears it.
                        _pastPickSent = true;
                        Send("pastpick");
                        // When the server already reported a pending delay, the time scale is
                        // recomputed now that the pick is over.
                        if (PendingMs >= 0f) ReplaySpeed.RefreshTimeScale();
                    }
                }
                if (cmd != null) SendUser(cmd);
                // Combat ended with nothing queued: ask for the next battle now instead of
                // waiting out the poll interval.
                if (finishedCombat)
                {
                    // This call sends `combatdone` in place of a status poll, and the next poll
                    // waits a full interval.
                    Send("combatdone");
                    _nextSync = Time.unscaledTime + SyncIntervalSeconds;
                }
                else if (cmd == null && (!_wasInLocalGame || Time.unscaledTime >= _nextSync))
                {
                    // Runs on the first call of a local game, because _wasInLocalGame is still
                    // false, and then once per interval, but never on a call that sent a user
                    // command.
                    Send("status");
                    _nextSync = Time.unscaledTime + SyncIntervalSeconds;
                }
            }
            else
            {
                // Leaving the local game clears everything tied to it, so the next game starts
                // with no queued steps, a fresh `pastpick` and no pending delay.
                _lastCombatPhase = 0;
                _pendingSteps = 0;
                _pastPickSent = false;
                PendingMs = -1f;
                RopeOnReplayClock.Forget();
            }
            _wasInLocalGame = inLocalGame;

            // Replies are drained on every call, in or out of a local game.
            while (Replies.TryDequeue(out var reply))
            {
                // `points=` and `library=` replies are handed on whole; every other reply goes
                // through Apply.
                if (reply.StartsWith("points=", StringComparison.Ordinal)) ReplayTimeline.OnPointsPage(reply);
                else if (reply.StartsWith("library=", StringComparison.Ordinal)) { ReplayLibrary.OnLibraryStatus(reply); ReplayTimeline.OnLibraryStatus(reply); }
                else
                {
                    // Apply returns whatever text follows the leading key=value fields.
                    var logged = Apply(reply);
                    // The text is shown only while a user command is waiting: with the counter at
                    // 1 the decrement gives 0 and the text shows; with it at 0, a status reply
                    // drives it to -1 and the else branch restores 0 without showing anything.
                    if (logged != null && Interlocked.Decrement(ref _userCommandsAwaitingReply) >= 0)
                    {
                        try { UIStatus.Get()?.AddInfo(logged); }
                        catch (Exception e) { Plugin.Log.LogWarning($"UIStatus: {e.Message}"); }
                    }
                    else Interlocked.Exchange(ref _userCommandsAwaitingReply, 0);
                }
            }
        }

        /// <summary>
        /// Reads leading numeric "key=value;" pairs into state and returns the remaining text:
        /// "speed=2;vt=1.5;step=3;Now 2x" sets speed 2, shown speed 1.5 and Step 3, and returns
        /// "Now 2x".
        /// </summary>
        private static string Apply(string reply)
        {
            var fields = reply;
            var speed = float.NaN;
            var shownSpeed = float.NaN;
            var walked = false;
            var walk = 0;
            while (true)
            {
                var semi = fields.IndexOf(';');
                var eq = fields.IndexOf('=');
                // Parsing stops when no ';' or '=' remains or the '=' comes after the ';'; "Replay
                // server not reachable" has neither, so it is returned whole.
                if (semi < 0 || eq < 0 || eq > semi) break;
                var key = fields.Substring(0, eq);
                // The invariant culture makes "1.5" parse the same under any locale; a value that
                // is not a number ends parsing and leaves that pair in the returned text.
                if (!float.TryParse(fields.Substring(eq + 1, semi - eq - 1), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var value)) break;
                if (key == "speed") speed = value;
                else if (key == "vt") shownSpeed = value;
                else if (key == "step") Step = (int)value;
                else if (key == "total") Total = (int)value;
                else if (key == "combat") CombatPlaying = value != 0f;
                else if (key == "shown") { ShownMs = value; ShownAt = Time.unscaledTime; }
                else if (key == "rc") Reconnecting = value != 0f;
                else if (key == "walk") walk = (int)value;
                else if (key == "mv") walked = value != 0f;
                else if (key == "pend")
                {
                    var wasPending = PendingMs >= 0f;
                    PendingMs = value;
                    // The time scale is refreshed only when the value crosses between "none
                    // pending" (below 0) and "pending" (0 or more).
                    if (wasPending != (value >= 0f)) ReplaySpeed.RefreshTimeScale();
                }
                else if (key != "live" && key != "blk" && key != "fresh") break;
                fields = fields.Substring(semi + 1);
            }
            // With both `speed` and `vt` present the server status goes to ReplaySpeed together;
            // `speed` alone only sets the speed.
            if (!float.IsNaN(speed) && !float.IsNaN(shownSpeed)) ReplaySpeed.OnServerStatus(speed, shownSpeed);
            else if (!float.IsNaN(speed)) ReplaySpeed.Set(speed);
            // `walk` stays 0 when the reply has no such field.
            if (walked) ReplaySpeed.OnMoveReply(walk);
            return fields;
        }

        /// <summary>
        /// Taken from the `rc` field; any nonzero value means true.
        /// </summary>
        public static bool Reconnecting { get; private set; }

        private static void Send(string cmd)
        {
            // Routine polling and loading commands stay out of the log, and the log keeps only the
            // newest KeptCommands entries.
            if (cmd != "status" && !cmd.StartsWith("points ") && !cmd.StartsWith("load ") && !cmd.StartsWith("blockat "))
            {
                Recent.Enqueue((Time.unscaledTime, cmd));
                while (Recent.Count > KeptCommands) Recent.Dequeue();
            }
            try
            {
                if (_udp == null)
                {
                    // A UdpClient built with a host and port is connected to that endpoint, which
                    // is why Send can omit one; a single receive is started per client and
                    // OnReceive re-arms it.
                    _udp = new UdpClient(Plugin.LocalServerHost.Value, Plugin.ControlPort.Value);
                    _udp.BeginReceive(OnReceive, null);
                }
                var bytes = Encoding.UTF8.GetBytes(cmd);
                _udp.Send(bytes, bytes.Length);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Replay control '{cmd}' failed: {e.Message}");
                // Dropping the client makes the next Send build a new one.
                Reset();
            }
        }

        private static void OnReceive(IAsyncResult ar)
        {
            try
            {
                // A local copy, because Reset can null the field while this callback runs.
                var udp = _udp;
                if (udp == null) return;
                IPEndPoint remote = null;
                Replies.Enqueue(Encoding.UTF8.GetString(udp.EndReceive(ar, ref remote)));
                // Re-armed after every datagram, so receiving continues until the client is
                // closed.
                udp.BeginReceive(OnReceive, null);
            }
            catch (ObjectDisposedException) { }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
            {
                // This message has no fields, so Apply returns it whole and the HUD shows it only
                // if a user command is waiting.
                Replies.Enqueue("Replay server not reachable");
                Plugin.Log.LogDebug($"Replay control receive: {e.Message}");
                Reset();
            }
            catch (Exception e)
            {
                Replies.Enqueue("Replay server not reachable");
                Plugin.Log.LogWarning($"Replay control receive: {e.Message}");
                Reset();
            }
        }

        private static void Reset()
        {
            // A failing Close is ignored so the field is still cleared.
            try { _udp?.Close(); } catch { }
            _udp = null;
        }

        public static void Shutdown() => Reset();
    }
}
