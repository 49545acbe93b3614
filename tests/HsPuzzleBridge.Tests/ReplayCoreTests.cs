using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

namespace HsPuzzleBridge.Tests;

/// <summary>The replay server's control port answered by the test: each command is kept, and
/// answered with what Answer gives. On a port of its own, the plugin's control client is sent
/// there until the end.</summary>
internal class ControlPort : IDisposable
{
    /// <summary>
    /// Bound on loopback, either on the configured control port or, for an own port, on a free one.
    /// </summary>
    private readonly UdpClient _control;
    private readonly int _port;
    private readonly bool _own;
    /// <summary>
    /// The last sender, set by the receive thread and used by Reply. It stays null until the first
    /// command arrives, which LocalReplay waits for.
    /// </summary>
    protected IPEndPoint Client;
    public readonly ConcurrentQueue<string> Commands = new();
    /// <summary>
    /// The default answers nothing, so every command is only recorded.
    /// </summary>
    public Func<string, string> Answer = _ => null;

    public ControlPort(bool own = false)
    {
        _ = Game.Folder;
        (_port, _own) = (Plugin.ControlPort.Value, own);
        _control = new UdpClient(new IPEndPoint(IPAddress.Loopback, own ? 0 : _port));
        if (own)
        {
            // The setting now points at the new port, and ReplayControl is shut down after the
            // change; Dispose repeats the pair with the old port.
            Plugin.ControlPort.Value = ((IPEndPoint)_control.Client.LocalEndPoint).Port;
            ReplayControl.Shutdown();
        }
        // A background thread, so it does not keep the process alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        try
        {
            // The loop only ends when Dispose closes the socket and Receive throws; the catch
            // below takes that quietly.
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var command = Encoding.UTF8.GetString(_control.Receive(ref from));
                Client = from;
                Commands.Enqueue(command);
                // The pattern matches any non-null answer, and null sends nothing.
                if (Answer(command) is { } reply) Reply(reply);
            }
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
    }

    /// <summary>A reply to the plugin's control client, as the server sends it.</summary>
    public void Reply(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        _control.Send(bytes, bytes.Length, Client);
    }

    /// <summary>The commands sent from now on.</summary>
    public string[] Sent()
    {
        // Takes a copy, then empties the queue, so the next call returns only later commands.
        var sent = Commands.ToArray();
        Commands.Clear();
        return sent;
    }

    public virtual void Dispose()
    {
        _control.Close();
        // Only an own port changed the setting, so only then is it restored.
        if (!_own) return;
        Plugin.ControlPort.Value = _port;
        ReplayControl.Shutdown();
    }
}

/// <summary>A replayed game as the plugin sees it: the replay server's control port, and a
/// spectator join to the game port that a watch asked for, so the plugin is in a local game.</summary>
internal sealed class LocalReplay : ControlPort
{
    // A timeline of three turns, with a fight, a reconnect, and a point with a back time of its own.
    public const string Page = "points=0;total=8;end=50000;gaps=30000-40000;combats=10000-20000;\n" +
        "0|1000|1|pk|buy|A||\n1|2000|1|pk|play|A|B|\n2|11000|1|cb|attack|A|B|\n3|17000|1|cb|deaths|||\n" +
        "4|20000|1|ce||||\n5|40000|2|rc||||\n6|41000|3|pk|refresh||||39000\n7|45000|3|pk|end turn|||";

    private readonly TcpListener _game;
    public readonly List<string> Status = new();

    public LocalReplay()
    {
        UIStatus.Get().Shown += OnStatus;
        // Listens on the port the settings give the local server, so the join below counts as
        // local.
        _game = new TcpListener(IPAddress.Loopback, Plugin.LocalServerPort.Value);
        _game.Start();
        LocalServer.RequestWatch();
        LocalServer.TakeJoinRequest();
        Network.Get().GotoGameServer(new GameServerInfo { Address = Plugin.LocalServerHost.Value,
            Port = (uint)Plugin.LocalServerPort.Value, GameHandle = 1, SpectatorMode = true }, false);
        // Waits for the plugin to be in the local game and for its control client to have sent a
        // command, so Reply has an address to send to.
        Assert.True(Game.Until(() => ReplaySpeed.InLocalGame && Client != null));
    }

    private void OnStatus(string text, bool error) => Status.Add(text);

    public override void Dispose()
    {
        // Read once the plugin has taken it (shown is stamped with the time), so it answers no later command.
        var shown = ReplayControl.ShownAt;
        // The zeroed step, total, combat and reconnect fields also keep this replay's state from
        // later tests.
        Reply("step=0;total=0;combat=0;shown=0;rc=0;");
        Game.Until(() => ReplayControl.ShownAt > shown);
        LocalServer.TakeJoinRequest();
        Network.Get().DisconnectFromGameServer(Network.DisconnectReason.GAME_OVER);
        Game.Frames(2);
        // The handler is removed only after the frames, so a status shown while leaving is still
        // collected.
        UIStatus.Get().Shown -= OnStatus;
        base.Dispose();
        _game.Stop();
    }
}

/// <summary>ReplayControl: the server's replies and the batched steps.</summary>
public class ReplayControlTests
{
    [Fact]
    public void AReplySetsTheReplayStateAndOnlyAnswersToThePlayerReachTheStatusLine()
    {
        using var replay = new LocalReplay();
        // Fields are key=value pairs ended by ';', and whatever follows the last field is the
        // text.
        replay.Answer = c => c == "faster"
            ? "speed=2;vt=5000;step=3;total=9;combat=1;shown=4000;rc=1;walk=0;mv=0;pend=1500;live=1;blk=0;Replay speed 2x" : null;
        // Sent as the player's command, so its reply text goes to the status line.
        ReplayControl.SendUser("faster");
        Assert.True(Game.Until(() => ReplayControl.Step == 3));
        // combat=1 makes CombatPlaying true, rc=1 makes Reconnecting true, and shown and pend
        // become ShownMs and PendingMs.
        Assert.Equal((2f, 9, true, 4000f, true, 1500f), (ReplaySpeed.Speed, ReplayControl.Total, ReplayControl.CombatPlaying,
            ReplayControl.ShownMs, ReplayControl.Reconnecting, ReplayControl.PendingMs));
        Assert.Contains("Replay speed 2x", replay.Status);
        // A value that is no number ends the fields: the rest is the text, and unasked it is not shown.
        replay.Reply("step=4;total=x;rc=0;Not asked");
        // step=4 is applied, total=x stops the parsing, so Total stays 9 and rc=0 is never read,
        // leaving Reconnecting true.
        Assert.True(Game.Until(() => ReplayControl.Step == 4));
        Assert.Equal(9, ReplayControl.Total);
        Assert.True(ReplayControl.Reconnecting);
        Assert.DoesNotContain("Not asked", replay.Status);
    }

    [Theory]
    [InlineData("Return Return Backspace Return", "step 2", "Replay: forward 2 steps")]
    [InlineData("Backspace", "step -1", "Replay: back 1 step")]
    [InlineData("Return Backspace", null, "Replay: no step")]
    public void QuickStepPressesGoOutAsOneStep(string keys, string sent, string status)
    {
        using var replay = new LocalReplay();
        // Empties the queue of earlier commands.
        replay.Sent();
        foreach (var key in keys.Split(' ')) Game.Press(Enum.Parse<KeyCode>(key));
        Assert.Equal(status, replay.Status.Last());
        // Counts the batch window at 30 frames a second, with 3 frames to spare.
        Game.Frames((int)(ReplayControl.BatchSeconds * 30) + 3);
        if (sent != null) Assert.True(Game.Until(() => replay.Commands.Contains(sent)));
        else Thread.Sleep(100); // nothing to wait for
        // SingleOrDefault allows at most one step command, and gives null when there is none.
        Assert.Equal(sent, replay.Sent().SingleOrDefault(c => c.StartsWith("step")));
    }
}

/// <summary>The Replays page, opened from the lobby unless it is on show, and left as it was found.</summary>
internal sealed class PageVisit : IDisposable
{
    /// <summary>
    /// Both are read when the visit starts, so Dispose can put the page and the mode back.
    /// </summary>
    private readonly SceneMgr.Mode _mode = SceneMgr.Get().GetMode();
    private readonly bool _shown = ReplaysUi.PageShown;

    public PageVisit()
    {
        if (!_shown) Game.OpenPage();
    }

    public void Dispose()
    {
        // The page is only left if this visit opened it; ?. covers a missing button.
        if (!_shown) Game.Element("BackButton")?.Click();
        if (_mode != SceneMgr.Mode.BACON) SceneMgr.Get().SetNextMode(_mode);
        Game.Frames(2);
    }
}

/// <summary>The Replays page's preview of a game of its own (the newest of Recent), on the replay
/// server's stand-in, with the timeline then handed <see cref="LocalReplay.Page"/> and paused.</summary>
internal sealed class Preview : IDisposable
{
    /// <summary>
    /// Dated in 2099 so it is the newest row of Recent.
    /// </summary>
    private const string Id = "20991231_235959_game77";
    private readonly PageVisit _page;
    private static string Catalog => Path.Combine(Plugin.Recordings, ".catalog.txt");

    public Preview()
    {
        _ = Game.Folder;
        // Two lines: a connect, then one empty s2c packet of type 19 at 1000 ms.
        File.WriteAllText(Path.Combine(Plugin.Recordings, Id + ".jsonl"), "{\"seq\":0,\"ms\":0,\"kind\":\"connect\"}\n" +
            "{\"seq\":1,\"ms\":1000,\"kind\":\"packet\",\"dir\":\"s2c\",\"type\":19,\"len\":0,\"body\":\"\"}\n");
        // The row goes in front of any existing rows, with every column after the id empty.
        File.WriteAllText(Catalog, Id + "|||||||\n" + (File.Exists(Catalog) ? File.ReadAllText(Catalog) : ""));
        _page = new PageVisit();
        ReplayLibrary.LoadRows();
        Game.Press(Plugin.PanelToggleKey.Value);
        Assert.True(Game.Until(() => ReplayTimeline.Ready && ReplayBar.Showing));
        Assert.Equal(Id, ReplayTimeline.PreviewId);
        // Hands over the fixed timeline and pauses, so NowMs only changes through the seeks a test
        // makes.
        ReplayTimeline.OnPointsPage(LocalReplay.Page);
        ReplayTimeline.TogglePause();
        // Moves the mouse to the corner, away from the bar.
        FrameLoop.MouseMove(0f, 0f);
        Game.Frames(2);
    }

    public void Dispose()
    {
        // Toggles only if the preview is still open, since a test may have closed it itself.
        if (ReplayTimeline.Previewing) Game.Press(Plugin.PanelToggleKey.Value);
        _page.Dispose();
        File.Delete(Path.Combine(Plugin.Recordings, Id + ".jsonl"));
        // Removes this game's row by its id prefix and keeps the rest.
        File.WriteAllLines(Catalog, File.ReadAllLines(Catalog).Where(l => !l.StartsWith(Id)));
        Game.Frames(2);
    }
}

/// <summary>ReplayTimeline: the points in pages, and the moves by turn, event and time.</summary>
public class ReplayTimelineTests
{
    [Fact]
    public void PointsComeInPagesEachAskedFromTheLastRowAndAPageKeepsTheSpansItLacks()
    {
        using var replay = new LocalReplay();
        var rows = LocalReplay.Page.Split('\n');
        // The first page is rows 0 to 3 plus a malformed row "9|x". The next page is asked from
        // the last good row, 3, and its header carries no end, gaps or fights.
        replay.Answer = c => c == "points 0" ? string.Join("\n", rows.Take(4)) + "\n9|x"
            : c == "points 3" ? "points=3;total=8;\n" + string.Join("\n", rows.Skip(4)) : null;
        Assert.True(Game.Until(() => ReplayTimeline.Ready));
        Assert.Equal(new[] { "points 0", "points 3" }, replay.Sent().Where(c => c.StartsWith("points")).Distinct());
        Assert.Equal(50000f, ReplayTimeline.EndMs);
        // The gap and the fight come from the first page, since the second page's header lacks
        // them.
        Assert.Equal(new Vector2(30000, 40000), Assert.Single(ReplayTimeline.Gaps));
        Assert.Equal(new Vector2(10000, 20000), Assert.Single(ReplayTimeline.Combats));
        // Back is the point's time, except for row 6, which gives 39000.
        Assert.Equal(new[] { 1000f, 2000, 11000, 17000, 20000, 40000, 39000, 45000 }, ReplayTimeline.Points.Select(p => p.Back));
        Assert.Equal("rc", ReplayTimeline.Points[5].Kind);
    }

    [Theory]
    [InlineData(1500, "RightArrow", true, "seek 5")]
    [InlineData(45000, "RightArrow", true, "seek 7")]
    [InlineData(41500, "LeftArrow", true, "seek 5")]
    [InlineData(44000, "LeftArrow", true, "seek 6")]
    [InlineData(1500, "LeftArrow", true, "seek 0")]
    [InlineData(5000, "LeftArrow", false, "step -1")]
    public void ArrowsGoByEventAndWithCtrlByTurnOrBackToTheTurnsStart(int shown, string key, bool ctrl, string sent)
    {
        using var replay = new LocalReplay();
        replay.Answer = c => c == "points 0" ? LocalReplay.Page : null;
        // Sets the shown time the keys start from.
        replay.Reply($"speed=0;shown={shown};");
        Assert.True(Game.Until(() => ReplayTimeline.Ready && ReplayControl.ShownMs == shown));
        replay.Sent();
        Game.Press(Enum.Parse<KeyCode>(key), ctrl ? new[] { KeyCode.LeftControl } : new KeyCode[0]);
        Assert.True(Game.Until(() => replay.Commands.Contains(sent)));
    }

    [Theory]
    [InlineData(500, 1, 1000)]
    [InlineData(60000, 1, 50000)]
    [InlineData(14000, 1, 20000)]
    [InlineData(14000, -1, 10000)]
    [InlineData(35000, -1, 40000)]
    [InlineData(25000, -1, 25000)]
    public void APreviewSeekStaysInTheGameAndLeavesFightsByTheEdgeAheadAndReconnectsByTheirEnd(float ms, int direction, float landed)
    {
        using var preview = new Preview();
        ReplayTimeline.SeekTime(ms, direction);
        Assert.Equal(landed, ReplayTimeline.NowMs);
    }

    [Fact]
    public void ANewPreviewForgetsWhereTheLastOneWentBackToAndTheReconnectItStoppedAt()
    {
        using var preview = new Preview();
        // Starts just before the gap at 30000, then unpauses so play runs into it and the
        // reconnect popup.
        ReplayTimeline.SeekTime(29900f, 1);
        ReplayTimeline.TogglePause();
        Assert.True(Game.Until(() => ReconnectPopup.Playing));
        ReplayTimeline.PreviousEvent();
        Assert.Equal(20000f, ReplayTimeline.NowMs);
        // closed while the popup plays, and the page's game previewed again a while later, with its one point
        Game.Press(Plugin.PanelToggleKey.Value);
        // 45 frames pass between closing and opening again, while the popup may still be playing.
        Game.Frames(45);
        var log = Game.LogFrom();
        Game.Press(Plugin.PanelToggleKey.Value);
        // Opened again, the timeline holds the recording's own single point.
        Assert.True(Game.Until(() => ReplayTimeline.Ready && ReplayTimeline.Points.Length == 1));
        Game.Frames(2);
        ReplayTimeline.PreviousEvent();
        // The previous event is the packet at 1000 ms, not the 20000 the last preview went back
        // to.
        Assert.Equal(1000f, ReplayTimeline.NowMs);
        Assert.DoesNotContain("jumped to the reconnect", log());
    }
}

/// <summary>ReplayLibrary: the catalog's rows, the saved rows and the folder moves, under a saved
/// folder of the test's own.</summary>
public sealed class ReplayLibraryTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temporary folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "hsbridge-saved-" + Guid.NewGuid().ToString("N"));

    public ReplayLibraryTests()
    {
        _ = Game.Folder;
        Directory.CreateDirectory(_root);
        Plugin.SavedDir.Value = _root;
    }

    public void Dispose()
    {
        // Clears the setting and reloads the rows before the folder is deleted.
        Plugin.SavedDir.Value = "";
        ReplayLibrary.LoadRows();
        Directory.Delete(_root, true);
    }

    private static string Rows(string folder, params string[] rows)
    {
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, ".catalog.txt");
        File.WriteAllText(file, string.Join("\n", rows));
        return file;
    }

    /// <summary>
    /// Ordinal order, so the comparison does not depend on culture.
    /// </summary>
    private static IEnumerable<string> Names(string[] files) => files.Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal);

    [Fact]
    public void ARowGivesEveryColumnAndShortRowsAreLeftOut()
    {
        // A full row, a six-column row, and an eight-column row of '?' ending in '\r'.
        Rows(ReplayLibrary.SavedDir,
            "20260302_000000_game2|20260302_000000|HERO_1|3|12|20|6000|-25|BGS_004:6:7:1:taunt divine,BGS_039:2:3:0|HP_1,HP_2|T_1|BGS_061:2:1:0,bad|Q_1|board:1=2;3=x,none:,hand:4=5",
            "20260301_000000_game1|x|H|1|2|3", "20260228_000000_game0|s|H|?|?|?|?|?\r");
        ReplayLibrary.LoadRows();
        var e = ReplayLibrary.Saved.Entries;
        // The six-column row is left out, while the eight-column row is kept.
        Assert.Equal(new[] { "20260302_000000_game2", "20260228_000000_game0" }, e.Select(r => r.Id));
        Assert.Equal((3, 12, 20, 6000, -25), (e[0].Place, e[0].Turns, e[0].Minutes, e[0].Rating, e[0].Change));
        // Board entries are card:attack:health:golden:keywords, with 1 read as golden.
        Assert.Equal(new[] { "BGS_004 6/7 True taunt divine", "BGS_039 2/3 False " },
            e[0].Board.Select(m => $"{m.Card} {m.Attack}/{m.Health} {m.Golden} {m.Keywords}"));
        // "bad" in the hand column is dropped, leaving one card.
        Assert.Equal(("HP_1,HP_2", "T_1", "BGS_061", "Q_1"), (string.Join(",", e[0].HeroPowers), string.Join(",", e[0].Trinkets),
            Assert.Single(e[0].Hand).Card, string.Join(",", e[0].HpQuest)));
        // "3=x" is dropped, and a name with nothing after ':' gives null rather than an empty
        // list.
        Assert.Equal(new[] { new KeyValuePair<int, int>(1, 2) }, e[0].TagsOf("board"));
        Assert.Null(e[0].TagsOf("none"));
        // '?' gives 0 for place and minutes and null for rating and change.
        Assert.Equal((0, 0, (int?)null, (int?)null), (e[1].Place, e[1].Minutes, e[1].Rating, e[1].Change));
        Assert.Empty(e[1].Board);
    }

    [Fact]
    public void SavingCopiesTheRowFromRecentOrImportedIntoSavedNewestFirstAndUnsavingRemovesIt()
    {
        const string row = "20260302_000000_game2|20260302_000000|HERO_1|3|12|20|6000|-25|BGS_004:6:7:1:";
        const string imported = "20260201_000000_game6|20260201_000000|HERO_6|1|1|1||";
        Rows(ReplayLibrary.RecentDir, "20260303_000000_game3|||||||", row);
        Rows(ReplayLibrary.ImportedDir, imported);
        var saved = Rows(ReplayLibrary.SavedDir, "20260304_000000_game4|||||||", "20260101_000000_game1|||||||");
        ReplayLibrary.LoadRows();
        ReplayLibrary.SetSavedRow("20260302_000000_game2", true);
        ReplayLibrary.SetSavedRow("20260201_000000_game6", true);
        // The row is copied whole from Recent or Imported and placed by its id's date: 0304, 0302,
        // 0201, 0101.
        Assert.Equal(new[] { "20260304_000000_game4|||||||", row, imported, "20260101_000000_game1|||||||" }, File.ReadAllLines(saved));
        Assert.Equal("HERO_1", ReplayLibrary.Saved.Entries[1].Hero);
        ReplayLibrary.SetSavedRow("20260302_000000_game2", false);
        // Unsaving removes the row, and an id found in no list leaves the file as it was.
        ReplayLibrary.SetSavedRow("20260305_000000_game5", true);
        Assert.Equal(new[] { "20260304_000000_game4|||||||", imported, "20260101_000000_game1|||||||" }, File.ReadAllLines(saved));
    }

    [Fact]
    public void ASavedFolderTakesTheRecordingsIntoRecentSavedAndImportedWithoutOverwriting()
    {
        Directory.CreateDirectory(Plugin.Logs);
        var mine = Path.Combine(Plugin.DefaultRecordings, "20260105_000000_game5.jsonl");
        File.WriteAllText(mine, "recent");
        // The file lists are taken before the split and compared with the new folders afterwards.
        var (recent, imported) = (Directory.GetFiles(Plugin.DefaultRecordings), Directory.GetFiles(Plugin.Logs));
        Rows(_root, "20260101_000000_game1|||||||");
        foreach (var name in new[] { "20260101_000000_game1.jsonl", "20260102_000000_game2.jsonl.gz", "notes.txt" })
            File.WriteAllText(Path.Combine(_root, name), "root");
        Directory.CreateDirectory(ReplayLibrary.SavedDir);
        // The saved folder already holds a game2 file, which the split must not overwrite.
        File.WriteAllText(Path.Combine(ReplayLibrary.SavedDir, "20260102_000000_game2.jsonl.gz"), "saved");
        try
        {
            ReplayLibrary.SplitSavedDir();
            // The catalog and game1 move into the saved folder, while game2 and the unrelated
            // notes stay in the root.
            Assert.Equal(new[] { ".catalog.txt", "20260101_000000_game1.jsonl", "20260102_000000_game2.jsonl.gz" },
                Names(Directory.GetFiles(ReplayLibrary.SavedDir)));
            Assert.Equal("saved", File.ReadAllText(Path.Combine(ReplayLibrary.SavedDir, "20260102_000000_game2.jsonl.gz")));
            Assert.Equal(new[] { "20260102_000000_game2.jsonl.gz", "notes.txt" }, Names(Directory.GetFiles(_root)));
            // Recordings now point at the new Recent folder, and the earlier recent and imported
            // files are all found there.
            Assert.Equal(ReplayLibrary.RecentDir, Plugin.Recordings);
            Assert.Equal(Names(recent), Names(Directory.GetFiles(ReplayLibrary.RecentDir)));
            Assert.Equal(Names(imported), Names(Directory.GetFiles(ReplayLibrary.ImportedDir)));
        }
        finally
        {
            // Moves everything back, so other tests find the default folders as before.
            foreach (var file in Directory.GetFiles(ReplayLibrary.RecentDir)) File.Move(file, Path.Combine(Plugin.DefaultRecordings, Path.GetFileName(file)));
            foreach (var file in Directory.GetFiles(ReplayLibrary.ImportedDir)) File.Move(file, Path.Combine(Plugin.Logs, Path.GetFileName(file)));
            File.Delete(mine);
        }
    }
}

/// <summary>ReplaySpeed: how fast the game animates, and when the next task list waits.</summary>
public class ReplaySpeedTests
{
    [Theory]
    [InlineData(2f, -1f, false, 2f)]
    [InlineData(0.5f, -1f, false, 1f)]
    [InlineData(2f, 1500f, false, 4f)]
    [InlineData(0.5f, -1f, true, 3f)]
    [InlineData(4f, -1f, true, 4f)]
    public void AnimationsRunAtTheSpeedAndFasterInARewindOrWhileAJumpWaitsForThePick(float speed, float pend, bool rewind, float factor)
    {
        using (var replay = new LocalReplay())
        {
            // Invariant writes 0.5 with a dot under any culture.
            replay.Reply(FormattableString.Invariant($"speed={speed};pend={pend};"));
            Assert.True(Game.Until(() => ReplaySpeed.Speed == speed && ReplayControl.PendingMs == pend));
            if (rewind) ReplaySpeed.OnResetPhase(GameState.ResetGamePhase.REGISTERING_RESET);
            Assert.Equal(factor, ReplaySpeed.AnimationFactor);
        }
        // Once the replay is left, animations run at normal speed.
        Assert.Equal(1f, ReplaySpeed.AnimationFactor);
    }

    [Fact]
    public void BelowSpeedOneTheNextListWaitsUnlessAJumpWaitsForThePickBlocksAreWalkedOrAMoveSettles()
    {
        using var replay = new LocalReplay();
        var next = new PowerTaskList();
        // At the starting speed the list is not held.
        Assert.False(ReplaySpeed.HoldsQueue(next));
        replay.Reply("speed=0.5;pend=2000;");
        Assert.True(Game.Until(() => ReplaySpeed.Speed == 0.5f));
        // A waiting jump, pend=2000, keeps the list moving at 0.5.
        Assert.False(ReplaySpeed.HoldsQueue(next));
        replay.Reply("pend=-1;walk=2;mv=1;");
        Assert.True(Game.Until(() => ReplaySpeed.BlockWalk == 2));
        for (var i = 0; i < 2; i++)
        {
            Assert.False(ReplaySpeed.HoldsQueue(next));
            // Each attack block start uses up one of the two blocks that walk=2 allows.
            ReplaySpeed.OnCombatBlockStart(new Network.HistBlockStart { BlockType = PegasusGame.HistoryBlock.Type.ATTACK });
        }
        // With both blocks walked and no jump waiting, the list is held.
        Assert.True(ReplaySpeed.HoldsQueue(next));
        // An event move lets the list go for a while; Until then waits for the hold to return.
        ReplayTimeline.NextEvent();
        Assert.False(ReplaySpeed.HoldsQueue(next));
        Assert.True(Game.Until(() => ReplaySpeed.HoldsQueue(next)));
    }
}

/// <summary>The page's wheel: each step scrolls the list by the rows that the layout gives a step.</summary>
public class PageWheelTests
{
    [Fact]
    public void AWheelStepScrollsTheListByTheLayoutsRowsAndStepsAddUp()
    {
        _ = Game.Folder;
        // Eight ids for days 10 to 17, newest first.
        var ids = Enumerable.Range(10, 8).Select(d => $"202602{d}_000000_game{d}").Reverse().ToArray();
        Game.Games(Plugin.Logs, ids.Select(id => id + "|||1|1|1||").ToArray());
        var page = new PageVisit();
        try
        {
            Game.Element("ReplayTabImported").Click();
            Assert.True(Game.Until(() => ReplayLibrary.Current == ReplayLibrary.Imported && ReplayLibrary.Entries.Count == 8
                && ids.All(id => GameObject.Find("ReplayRow_" + id) != null)));
            // Takes the active scroll list; its z position shows how far it has scrolled.
            var list = UnityEngine.Object.FindObjectsOfType<UIBScrollable>().Single(s => s.ScrollObject?.activeInHierarchy == true).ScrollObject.transform;
            var top = list.position.z;
            FrameLoop.MouseMove(Screen.width / 2f, Screen.height / 2f);
            // The distance of one wheel step: the row pitch times the rows per step.
            var row = ReplaysUi.Layout.Current.Pitch * ReplaysUi.Layout.Current.ScrollRows;
            // -1 scrolls one step, -2 more makes 3 in all, and +3 brings the list back to 0.
            foreach (var (wheel, rows) in new[] { (-1f, 1f), (-2f, 3f), (3f, 0f) })
            {
                FrameLoop.Wheel(wheel);
                // 40 frames let the scroll settle before it is measured.
                Game.Frames(40);
                Assert.Equal(rows * row, list.position.z - top, 2);
            }
        }
        finally
        {
            Game.Games(Plugin.Logs);
            Game.Element("ReplayTabRecent")?.Click();
            page.Dispose();
        }
    }
}
