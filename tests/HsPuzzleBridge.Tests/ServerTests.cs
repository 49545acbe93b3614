/*
 * Integration tests that drive the running game client through its own UI: each test writes
 * JSON-lines recordings, opens the Replays page, then watches, previews or imports them and checks
 * scene mode, log text, status lines and timeline state. The helpers build on each other: Rec
 * writes a file, OpenPage shows its row on the Recent tab, ClickWatch presses that row's watch
 * button, Watch joins them and waits for a loaded replay, and Leave exits through the in-game
 * menu. Tests that change Plugin settings restore them in finally blocks, and Dispose returns the
 * client to the hub between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace HsPuzzleBridge.Tests;

/// <summary>Recording, telemetry, the importer, the rescan, watching, steering, the bar and the
/// preview with the replay server's stand-in, and the rules they rest on.</summary>
public class ServerTests : IDisposable
{
    /// <summary>
    /// Reads Game.Folder once and discards it, so whatever its getter sets up happens before the
    /// first test.
    /// </summary>
    static ServerTests() => _ = Game.Folder;

    /// <summary>Back in the hub, where the client starts, without this class's recordings.</summary>
    public void Dispose()
    {
        // The Back button is only clicked when a test left the Replays page open; hub mode is then
        // requested and waited for.
        if (ReplaysUi.PageShown) Game.Element("BackButton").Click();
        SceneMgr.Get().SetNextMode(SceneMgr.Mode.HUB);
        Game.Until(() => SceneMgr.Get().GetMode() == SceneMgr.Mode.HUB);
        // Every id the tests pass to Rec starts with 2099, so this pattern removes the tests'
        // recordings and leaves other files in the folder alone.
        foreach (var file in Directory.GetFiles(Plugin.Recordings, "2099*")) File.Delete(file);
    }

    /// <summary>The page key previews the first game of the view: this one, the newest.</summary>
    private const string Newest = "20991231_235959_game90";

    /// <summary>A recording of packets 100 ms apart; a reconnect 3 s long after the tenth.</summary>
    private static string Rec(string folder, string id, bool gap = true)
    {
        Directory.CreateDirectory(folder);
        // Line one is a connect event at seq 0 and ms 0; the packets follow it.
        var text = new StringBuilder("{\"seq\":0,\"ms\":0,\"kind\":\"connect\"}\n");
        // ms keeps growing across iterations. With a gap, packet 10 (i = 9) is at 1000 ms, the
        // reconnect at 4000 ms, and packet 11 at 4100 ms, so the last packet lands at 6000 ms
        // instead of 3000 ms.
        for (int i = 0, ms = 0; i < 30; i++)
        {
            // The reconnect takes seq i + 100 = 110, so it cannot collide with packet seqs 1 to
            // 30.
            if (i == 10 && gap) text.Append($"{{\"seq\":{i + 100},\"ms\":{ms += 3000},\"kind\":\"reconnect\"}}\n");
            // Each body is the single byte i in Base64, so packet 1 carries "AA==" and packet 3
            // carries "Ag==", which the recording test looks for.
            text.Append($"{{\"seq\":{i + 1},\"ms\":{ms += 100},\"kind\":\"packet\",\"dir\":\"s2c\",\"type\":19,\"len\":1,\"body\":\"{Convert.ToBase64String(new[] { (byte)i })}\"}}\n");
        }
        var path = Path.Combine(folder, id + ".jsonl");
        File.WriteAllText(path, text.ToString());
        return path;
    }

    private static void OpenPage(string id)
    {
        Game.OpenPage();
        // The Recent tab is clicked only when another library is current, for example Imported
        // after the import test; the row is then looked up by name.
        if (ReplayLibrary.Current != ReplayLibrary.Recent)
        {
            Assert.True(Game.Until(() => Game.Element("ReplayTabRecent") != null));
            Game.Element("ReplayTabRecent").Click();
        }
        // Game.Until returns false on timeout, so the Assert fails the test instead of letting it
        // continue against a missing row.
        Assert.True(Game.Until(() => GameObject.Find("ReplayRow_" + id) != null));
    }

    private static void Watch(string id, bool gap = true)
    {
        Rec(Plugin.Recordings, id, gap);
        OpenPage(id);
        ClickWatch(id);
        // Waiting for both flags makes keys and bar queries that follow act on a joined game with
        // a loaded timeline.
        Assert.True(Game.Until(() => ReplaySpeed.InLocalGame && ReplayTimeline.Ready));
    }

    /// <summary>The page key's preview of the newest game, loaded.</summary>
    private static void Preview()
    {
        Rec(Plugin.Recordings, Newest);
        OpenPage(Newest);
        // On the page, F9 previews the first row of the view, which is Newest because its
        // timestamp sorts last of all test ids.
        Game.Press(KeyCode.F9);
        Assert.True(Game.Until(() => ReplayTimeline.Previewing && ReplayTimeline.Ready));
    }

    private static void ClickWatch(string id)
    {
        PegUIElement button = null;
        // The button is assigned inside the polled lambda, so each poll retries until both the row
        // and a child whose parent is named WatchButton exist.
        Assert.True(Game.Until(() => (button = GameObject.Find("ReplayRow_" + id)?.GetComponentsInChildren<PegUIElement>()
            .FirstOrDefault(e => e.transform.parent?.name == "WatchButton")) != null));
        button.Click();
    }

    private static void Leave()
    {
        // The menu is only usable in GAMEPLAY mode, so that mode is waited for before its two
        // buttons are clicked.
        Assert.True(Game.Until(() => SceneMgr.Get().GetMode() == SceneMgr.Mode.GAMEPLAY));
        Game.Element("MenuButton").Click();
        Game.Element("LeaveButton").Click();
        // Leaving must end in Battlegrounds mode with the local server no longer active.
        Assert.True(Game.Until(() => SceneMgr.Get().GetMode() == SceneMgr.Mode.BACON && !LocalServer.Active));
    }

    private static List<string> Statuses()
    {
        var seen = new List<string>();
        // The handler stays attached and keeps appending, so tests can poll the list for status
        // lines shown after the call.
        UIStatus.Get().Shown += (text, _) => seen.Add(text);
        return seen;
    }

    [Fact]
    public void WatchJoinsTheLocalServerAsASpectatorAndLeavingGoesBackToBattlegroundsAndStopsIt()
    {
        // LogFrom returns a function that reads the log written since this point.
        var log = Game.LogFrom();
        Watch("20991231_000000_game71");
        Assert.True(GameMgr.Get().IsSpectator());
        Assert.Equal(SceneMgr.Mode.GAMEPLAY, SceneMgr.Get().GetMode());
        // The server's own log line confirms the client connected over loopback.
        Assert.Contains("hsserver: game client 127.0.0.1", log());
        Leave();
        Assert.Contains("Replay server stopped: the replay is over", log());
    }

    [Fact]
    public void KeysSteerTheReplayQuickStepsGoAsOneBatchAndSpacePauses()
    {
        var log = Game.LogFrom();
        var status = Statuses();
        // Without a reconnect ahead the bar polls the clock only now and then: a poll's reply
        // that comes before the key's would take its place on the status line.
        Watch("20991231_000000_game72", gap: false);
        Game.Press(KeyCode.KeypadPlus);
        Assert.True(Game.Until(() => status.Contains("Replay speed 2x")));
        // Three quick Return presses are expected to go out as one step of 3, which the asserts
        // below check by finding no step of 1.
        for (var i = 0; i < 3; i++) Game.Press(KeyCode.Return);
        Assert.True(Game.Until(() => status.Any(s => s.StartsWith("Replay: forward 3, event "))));
        Assert.Contains("step 3 ->", log());
        Assert.DoesNotContain("step 1 ->", log());
        // A single RightArrow press is sent alone, so a step of 1 appears.
        Game.Press(KeyCode.RightArrow);
        Assert.True(Game.Until(() => log().Contains("step 1 ->")));
        Game.Press(KeyCode.Space);
        Assert.True(Game.Until(() => ReplaySpeed.Speed == 0f));
        Leave();
    }

    [Fact]
    public void TheBarIsDrawnInTheGameAndThePanelKeyHidesIt()
    {
        Watch("20991231_000000_game73");
        Assert.True(Game.Until(() => GameObject.Find("ReplayBar") != null));
        // A non-empty mesh on the Back child shows the bar was actually built, not just created as
        // an empty object.
        Assert.NotEmpty(GameObject.Find("ReplayBar").transform.Find("Back").GetComponent<MeshFilter>().sharedMesh.vertices);
        // The time reads 0:0 followed by one digit, so the replay is still within its first ten
        // seconds.
        Assert.Matches("^0:0[0-9]$", GameObject.Find("ReplayBarTime").GetComponent<UberText>().Text);
        // F9 toggles the bar during a game: the first press removes it and the second brings it
        // back.
        Game.Press(KeyCode.F9);
        Assert.Null(GameObject.Find("ReplayBar"));
        Game.Press(KeyCode.F9);
        Assert.NotNull(GameObject.Find("ReplayBar"));
        Leave();
    }

    [Fact]
    public void ThePageKeyPreviewsTheFirstGameWithItsReconnectUntilThePageIsLeft()
    {
        var log = Game.LogFrom();
        Preview();
        // Preview uses Rec's default gap, so the recording holds the reconnect line and 30
        // packets.
        Assert.Equal(31, ReplayTimeline.Points.Length);
        // The reconnect popup plays once preview playback reaches the recorded reconnect.
        Assert.True(Game.Until(() => ReconnectPopup.Playing));
        Game.Element("BackButton").Click();
        Assert.True(Game.Until(() => !ReplayTimeline.Previewing));
        Assert.Contains("Replay server stopped: left the Replays page", log());
    }

    [Fact]
    public void ImportCopiesNewGamesAndTellsWhatWasThereOrRefused()
    {
        // The import source holds three files: a copy of a recording already in the library, a log
        // that is not a replay, and one new recording.
        var root = Directory.CreateTempSubdirectory().FullName;
        var from = Directory.CreateTempSubdirectory().FullName;
        var there = Rec(Plugin.Recordings, "20991230_000000_game75");
        File.Copy(there, Path.Combine(from, Path.GetFileName(there)));
        File.WriteAllText(Path.Combine(from, "notes.log"), "no game here\n");
        Rec(from, "20991230_000000_game76");
        Plugin.RecordingsDir.Value = Plugin.Recordings;
        // Imports land under SavedDir in an Imported folder; both settings are reset to empty in
        // finally.
        Plugin.SavedDir.Value = root;
        try
        {
            OpenPage("20991230_000000_game75");
            Assert.True(FileClipboard.SetFiles(Directory.GetFiles(from)));
            Game.Press(KeyCode.V, KeyCode.LeftControl);
            Assert.True(Game.Until(() => DialogManager.Get().CurrentDialog != null));
            var text = DialogManager.Get().CurrentDialog.ToString();
            // The dialog lists file names with underscores shown as spaces.
            Assert.Contains("1 game imported:\n20991230 000000 game76.jsonl", text);
            Assert.Contains("Already there:\n20991230 000000 game75.jsonl", text);
            Assert.Contains("notes.log: not a replay", text);
            Assert.True(File.Exists(Path.Combine(root, "Imported", "20991230_000000_game76.jsonl")));
            // After the import, the view switches to the Imported library, which then lists the
            // new game.
            Assert.True(Game.Until(() => ReplayLibrary.Current == ReplayLibrary.Imported && ReplayLibrary.Entries.Any(e => e.Id == "20991230_000000_game76")));
            ((AlertPopup)DialogManager.Get().CurrentDialog).Answer(AlertPopup.Response.CONFIRM);
        }
        finally { Plugin.SavedDir.Value = ""; Plugin.RecordingsDir.Value = ""; }
    }

    [Fact]
    public void AWatchIsRecordedWithRecordLocalSessions()
    {
        // Files present beforehand are excluded, so Mine finds only the session recorded during
        // this watch.
        var before = Directory.GetFiles(Plugin.Recordings, "*_game1.jsonl");
        Plugin.RecordLocalSessions.Value = true;
        try
        {
            Watch("20991231_000000_game77");
            string Mine() => Directory.GetFiles(Plugin.Recordings, "*_game1.jsonl").Except(before).SingleOrDefault();
            // "Ag==" is the third packet's body, so its presence shows packets are being written
            // during the watch.
            Assert.True(Game.Until(() => Mine() != null && File.ReadAllText(Mine()).Contains("\"body\":\"Ag==\"")));
            Leave();
            var lines = File.ReadAllLines(Mine());
            Assert.Contains("\"spectator\":true,\"mission\":3459,\"local\":true", lines[0]);
            // lines[2] holds the first replayed packet, with body "AA==" (byte 0).
            Assert.Contains("\"dir\":\"s2c\",\"type\":19,\"len\":1,\"body\":\"AA==\"", lines[2]);
            File.Delete(Mine());
        }
        finally { Plugin.RecordLocalSessions.Value = false; }
    }

    [Fact]
    public void TelemetryIsHeldBackDuringAWatchAndSummedUpOnce()
    {
        // 180 frames let earlier telemetry settle before the log marker is taken.
        Game.Frames(180);
        var log = Game.LogFrom();
        Watch("20991231_000000_game78");
        Leave();
        // No summary may be logged during the watch; it appears once, after the frames that
        // follow.
        Assert.DoesNotContain("not sent", log());
        Game.Frames(180);
        Assert.Contains("Replay telemetry: 1 message(s) not sent (ConnectToGameServer x1)", log());
        Assert.Contains($"Replay telemetry: no quality sampler for 127.0.0.1:{Plugin.LocalServerPort.Value}", log());
    }

    [Fact]
    public void AMissingRecordingIsToldAndTheServerStopped()
    {
        var log = Game.LogFrom();
        // Watch is called directly with an id that has no file, without going through the page.
        ReplayLibrary.Watch("20991231_000000_gone");
        Assert.True(Game.Until(() => ReplayLibrary.LastError != null));
        Assert.Equal(Localization.Strings.En("library.error.notFound", "20991231_000000_gone"), ReplayLibrary.LastError);
        Assert.Contains("Replay server stopped: the replay failed to load", log());
    }

    [Fact]
    public void AServerThatNeverAnswersIsAskedAgainUntilTheWatchGivesUp()
    {
        // With own: true and no Answer set, load commands get no reply, so the watch keeps
        // waiting.
        using var control = new ControlPort(own: true);
        ReplayLibrary.Watch("20991231_000000_game79");
        Game.Frames(31 * 30);
        Assert.Equal(Localization.Strings.En("library.tooLong"), ReplayLibrary.LastError);
        int Loads() => control.Commands.Count(c => c == "load 20991231_000000_game79");
        // The load command is sent again while the watch waits; the count must reach 80 and stay
        // at or below 110.
        Assert.True(Game.Until(() => Loads() >= 80));
        Assert.InRange(Loads(), 80, 110);
    }

    [Fact]
    public void AJoinThatFailsEndsTheWatchAndStopsTheServer()
    {
        var log = Game.LogFrom();
        Rec(Plugin.Recordings, "20991231_000000_game80");
        var port = Plugin.LocalServerPort.Value;
        ReplayLibrary.Watch("20991231_000000_game80");
        // The port is changed only after Watch starts, so the join goes to port 1 and fails; the
        // old value is restored in finally.
        Plugin.LocalServerPort.Value = 1;
        try { Assert.True(Game.Until(() => log().Contains("Replay watch over"))); }
        finally { Plugin.LocalServerPort.Value = port; }
        Assert.False(LocalServer.Active);
        Assert.Contains("Replay server stopped: the replay is over", log());
    }

    [Fact]
    public void WatchingFromAPreviewKeepsTheServerForTheWatch()
    {
        Preview();
        var log = Game.LogFrom();
        ClickWatch(Newest);
        Assert.True(Game.Until(() => ReplaySpeed.InLocalGame));
        // a server stopped by mistake would drop the game only a little later
        Assert.False(Game.Until(() => !Network.Get().IsConnectedToGameServer(), 10));
        Assert.DoesNotContain("Replay server stopped", log());
        Leave();
    }

    [Fact]
    public void TheTimelineIsFetchedAPageAtATimeAndALostPageIsAskedAgain()
    {
        Rec(Plugin.Recordings, Newest);
        OpenPage(Newest);
        var dropped = false;
        using var control = new ControlPort(own: true);
        // Load replies ready at once. Points pages hold up to 200 rows of 450 in total, and the
        // first request for page 200 gets no reply.
        control.Answer = cmd =>
        {
            if (cmd.StartsWith("load ")) return $"library=ready;id={cmd.Substring(5)};";
            if (!cmd.StartsWith("points ")) return null;
            var start = int.Parse(cmd.Substring(7));
            if (start == 200 && !dropped) { dropped = true; return null; }
            // Start 0 gives rows 0 to 199, start 200 gives 200 to 399, and start 400 gives
            // Math.Min(200, 50) = 50 rows, 400 to 449.
            var rows = Enumerable.Range(start, Math.Min(200, 450 - start)).Select(i => $"\n{i}|{i * 10}|0|pk|||||{i * 10}");
            return $"points={start};total=450;end=4500;gaps=;combats=;" + string.Concat(rows);
        };
        Game.Press(KeyCode.F9);
        try
        {
            Assert.True(Game.Until(() => ReplayTimeline.Ready));
            // No null point shows the dropped page was filled by asking for it again.
            Assert.All(ReplayTimeline.Points, p => Assert.NotNull(p));
            // Page 200 appears twice because its first request went unanswered.
            Assert.Equal(new[] { "points 0", "points 200", "points 200", "points 400" }, control.Commands.Where(c => c.StartsWith("points ")));
        }
        finally { Game.Press(KeyCode.F9); }
    }
}
