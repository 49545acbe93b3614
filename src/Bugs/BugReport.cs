// The Replays page's files name BugReport without a using of their own, as if it sat in
// their namespace; one global using here lets them bind without touching their lines.
global using HsPuzzleBridge.Bugs;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;
using Strings = HsPuzzleBridge.Localization.Strings;

namespace HsPuzzleBridge.Bugs
{
    // The bug buttons of the Replays page and of the replay bar: a folder of its own with what
    // triage needs (the log, the last commands sent to the replay server, the game being watched
    // and where in it), and a landmark in the recording at the moment the button was pressed.
    internal static class BugReport
    {
        private static string _folder;
        private static string _error;
        private static bool _saving;
        // The popup that says the report is being saved, once it is on screen.
        private static AlertPopup _modal;

        // Each report in a folder of its own, named by the moment, under the plugin's data folder.
        private static string Folder => Path.Combine(Plugin.DataDir, "Bugs");

        public static void Start()
        {
            // One report at a time; a second press while one is saved is the same moment anyway.
            if (_saving) return;
            _saving = true;
            _error = null;
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var name = stamp;
            // A second report within the same second takes the next number, so each keeps its own folder.
            for (var n = 2; Directory.Exists(Path.Combine(Folder, name)); n++) name = stamp + "_" + n;
            _folder = Path.Combine(Folder, name);
            Plugin.Log.LogInfo("Bug report: saving into " + _folder);
            // Marks the recording now, so the moment can be found in it by the same name.
            PacketRecorder.Note("bug report " + name);
            // What the plugin knows is read here, on Unity's thread; only the files are written
            // on another.
            var report = Describe(name);
            Show(saving: true);
            Plugin.Instance.StartCoroutine(Save(report));
        }

        // The popup's body: saving, or where the report went, or why it didn't.
        public static string PopupText(bool saving)
        {
            if (saving) return Strings.T("bug.saving");
            return _error == null ? Strings.F("bug.saved", _folder) : Strings.F("bug.failed", _error);
        }

        private static IEnumerator Save(string report)
        {
            var folder = _folder;
            // The log can be large after a long session; copying it on the frame would stall
            // the game.
            var write = Task.Run(() => Write(folder, report));
            while (!write.IsCompleted) yield return null;
            if (write.Exception != null)
            {
                _error = write.Exception.GetBaseException().Message;
                Plugin.Log.LogWarning("Bug report failed: " + write.Exception.GetBaseException());
            }
            else
            {
                Plugin.Log.LogInfo("Bug report saved in " + folder);
            }
            _saving = false;
            // The saving popup gives way to the one that says where the report is. One still
            // waiting behind another dialog is withdrawn when its turn comes (see Show).
            var shown = _modal;
            _modal = null;
            if (shown != null) shown.Hide();
            Show(saving: false);
        }

        private static void Write(string folder, string report)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "report.txt"), report, new UTF8Encoding(false));
            // BepInEx keeps the log open for writing, so it is read with write sharing allowed;
            // a plain File.Copy is refused while the game runs.
            var log = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            using (var from = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var to = new FileStream(Path.Combine(folder, "LogOutput.log"), FileMode.Create, FileAccess.Write))
            {
                from.CopyTo(to);
            }
        }

        // The report's text: the game being watched, where the replay is, and the last commands.
        private static string Describe(string name)
        {
            var sb = new StringBuilder();
            sb.AppendLine("HsPuzzleBridge bug report " + name);
            sb.AppendLine("Saved: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
            // Each part is read on its own, so one that fails still leaves the others in the report.
            Line(sb, "Scene", () => SceneMgr.Get()?.GetMode().ToString() ?? "none");
            Line(sb, "Game", Game);
            Line(sb, "Where", Where);
            Line(sb, "Last library error", () => ReplayLibrary.LastError ?? "none");
            sb.AppendLine("Recording: a note \"bug report " + name + "\" marks this moment in the recording open now, if any");
            sb.AppendLine("Recent commands, newest first:");
            try
            {
                var commands = ReplayControl.RecentCommands();
                if (commands.Length == 0) sb.AppendLine("  none");
                foreach (var c in commands) sb.AppendLine("  " + c);
            }
            catch (Exception e) { sb.AppendLine("  (unreadable: " + e.Message + ")"); }
            return sb.ToString();
        }

        private static void Line(StringBuilder sb, string label, Func<string> read)
        {
            string value;
            try { value = read(); }
            catch (Exception e) { value = "(unreadable: " + e.Message + ")"; }
            sb.AppendLine(label + ": " + value);
        }

        // Which game: the one watched in the game, the one previewed on the page, or one still
        // loading.
        private static string Game()
        {
            if (ReplaySpeed.InLocalGame) return "watching " + (ReplayLibrary.PlayingId ?? "?");
            if (ReplayTimeline.Previewing) return "previewing " + (ReplayTimeline.PreviewId ?? "?");
            if (ReplayLibrary.WatchingId != null) return "loading " + ReplayLibrary.WatchingId;
            return "none (no replay on)";
        }

        // Where in it: the server's step, the replay clock, the turn and the event it is on.
        private static string Where()
        {
            if (!ReplayTimeline.Active) return "-";
            var sb = new StringBuilder();
            if (!ReplayTimeline.Previewing)
            {
                sb.Append($"step {ReplayControl.Step}/{ReplayControl.Total}, ");
            }
            float ms = ReplayTimeline.NowMs;
            sb.Append($"clock {ReplayTimeline.Clock(ms)} ({Mathf.RoundToInt(ms)} ms) of {ReplayTimeline.Clock(ReplayTimeline.EndMs)}, ");
            sb.Append($"speed {ReplayTimeline.Speed.ToString(CultureInfo.InvariantCulture)}");
            if (!ReplayTimeline.Previewing)
            {
                if (ReplayControl.CombatPlaying) sb.Append(", in a combat");
                if (ReplayControl.Reconnecting) sb.Append(", reconnecting");
                if (ReplayControl.PendingMs >= 0f) sb.Append($", a jump to {ReplayTimeline.Clock(ReplayControl.PendingMs)} waits for the pick");
            }
            // The timeline is read only once all its points are in.
            if (ReplayTimeline.Ready)
            {
                int at = ReplayTimeline.CurrentIndex;
                sb.Append($", turn {ReplayTimeline.TurnAt(ms)}");
                if (at >= 0)
                {
                    sb.Append($", event {at + 1}/{ReplayTimeline.Points.Length}: {ReplayTimeline.Describe(ReplayTimeline.Points[at])}");
                }
            }
            else
            {
                sb.Append(", timeline not loaded");
            }
            return sb.ToString();
        }

        // The popup of the screenshot tour's bug shot: the title, the body, Open Folder and Cancel.
        private static void Show(bool saving)
        {
            var folder = _folder;
            DialogManager.Get().ShowPopup(new AlertPopup.PopupInfo
            {
                m_headerText = Strings.T("bug.title"),
                m_text = PopupText(saving),
                m_responseDisplay = AlertPopup.ResponseDisplay.CONFIRM_CANCEL,
                m_confirmText = Strings.T("bug.open"),
                m_cancelText = GameStrings.Get("GLOBAL_CANCEL"),
                m_responseCallback = (AlertPopup.Response response, object _) =>
                {
                    if (saving) _modal = null;
                    if (response == AlertPopup.Response.CONFIRM) ReplaysOptions.OpenFolder(folder);
                },
            }, (DialogBase dialog, object _) =>
            {
                if (!saving) return true;
                // Saved before this popup got its turn on screen: it is withdrawn unseen, and the
                // result, queued behind it, comes up instead.
                if (!_saving) return false;
                _modal = dialog as AlertPopup;
                return true;
            });
        }
    }
}
