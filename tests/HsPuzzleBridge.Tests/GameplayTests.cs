/*
 * These tests drive a running client through a watched replay. The WatchedGame fixture writes a
 * recording, starts watching it, and then feeds hand-built power history straight into GameState.
 * That history holds the game, two heroes, two minions and the player-to-hero links. Every test
 * class that takes the fixture shares one such game. Each test that changes speed, combat, timers
 * or queued blocks ends with Settle, which hands the next test speed 1, the combat tag at 0 and an
 * empty queue. Dispose leaves spectator mode and waits for the local server to stop before it
 * deletes the recording and restores the scene mode.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using PegasusGame;
using UnityEngine;
using Xunit;
using static PegasusGame.HistoryBlock.Type;

namespace HsPuzzleBridge.Tests;

/// <summary>A game watched from the replay server's stand-in, as the Watch button starts one: the
/// account 77's player 2 (entity 3) against player 1 (entity 2), heroes 10 and 11 in places 1 and
/// 2, player 2's minion 20 in hand and player 1's minion 21 in play.</summary>
public sealed class WatchedGame : IDisposable
{
    /// <summary>
    /// Name of the recording under Plugin.Recordings; the same id is passed to ReplayLibrary.Watch.
    /// </summary>
    private const string Id = "20260102_120000_game77";
    /// <summary>
    /// Rebuilt from Plugin.Recordings on each read, so Dispose deletes the file at the same path
    /// the constructor wrote.
    /// </summary>
    private static string File_ => Path.Combine(Plugin.Recordings, Id + ".jsonl");
    /// <summary>
    /// The scene mode from before the watch, read before Watch changes it and restored in Dispose.
    /// </summary>
    private readonly SceneMgr.Mode _from;

    public WatchedGame()
    {
        // The discard runs only Game.Folder's getter, before any scene or recording call below.
        _ = Game.Folder;
        _from = SceneMgr.Get().GetMode();
        File.WriteAllLines(File_, Enumerable.Range(0, 40).Select(i => i == 0 ? "{\"seq\":0,\"ms\":0,\"kind\":\"connect\"}"
            : $"{{\"seq\":{i},\"ms\":{i * 3000},\"kind\":\"packet\",\"dir\":\"s2c\",\"type\":19,\"len\":0,\"body\":\"\"}}"));
        ReplayLibrary.Watch(Id);
        // Power calls GameState.Get(), so nothing can be fed until the replay runs as a local game
        // and a GameState exists.
        Assert.True(Game.Until(() => ReplaySpeed.InLocalGame && GameState.Get() != null));
        // One OnPowerHistory call carries the whole setup, and the HERO_ENTITY and
        // NEXT_OPPONENT_PLAYER_ID changes come after the Full entities they point at.
        Power(Create((GAME_TAG.STEP, (int)TAG_STEP.MAIN_ACTION), (GAME_TAG.TURN, 3)),
            Full(10, "HERO_A", (GAME_TAG.CARDTYPE, 3), (GAME_TAG.CONTROLLER, 2), (GAME_TAG.PLAYER_ID, 2), (GAME_TAG.PLAYER_LEADERBOARD_PLACE, 1)),
            Full(11, "HERO_B", (GAME_TAG.CARDTYPE, 3), (GAME_TAG.CONTROLLER, 1), (GAME_TAG.PLAYER_ID, 1), (GAME_TAG.PLAYER_LEADERBOARD_PLACE, 2)),
            Full(20, "MINION_A", (GAME_TAG.CARDTYPE, 4), (GAME_TAG.CONTROLLER, 2), (GAME_TAG.ZONE, 3)),
            Full(21, "MINION_B", (GAME_TAG.CARDTYPE, 4), (GAME_TAG.CONTROLLER, 1), (GAME_TAG.ZONE, 1)),
            Tag(3, GAME_TAG.HERO_ENTITY, 10), Tag(2, GAME_TAG.HERO_ENTITY, 11), Tag(3, GAME_TAG.NEXT_OPPONENT_PLAYER_ID, 1));
        // Power only queues packets, so the fixture waits for them to be processed before any test
        // reads entities.
        Assert.True(Game.Until(() => !GameState.Get().HasPowersToProcess()));
    }

    /// <summary>
    /// Order matters here: leave spectator mode, wait until LocalServer is no longer active, and
    /// only then delete the file and ask for the old mode back, with two frames for the switch.
    /// </summary>
    public void Dispose()
    {
        SpectatorManager.Get().LeaveSpectatorMode();
        Assert.True(Game.Until(() => !LocalServer.Active));
        File.Delete(File_);
        SceneMgr.Get().SetNextMode(_from);
        Game.Frames(2);
    }

    /// <summary>
    /// Hands the packets to GameState as one list, as if they had come from the server; they are
    /// processed over later frames, so callers wait on HasPowersToProcess.
    /// </summary>
    public static void Power(params Network.PowerHistory[] packets) => GameState.Get().OnPowerHistory(packets.ToList());

    /// <summary>
    /// Builds game entity 1 with the given tags. Player 1 maps to entity 2 with account (0, 0) and
    /// player 2 to entity 3 with account (0, 77). The tests also wrap it in HistResetGame to stand
    /// for a rewind snapshot.
    /// </summary>
    public static Network.HistCreateGame Create(params (GAME_TAG, int)[] tags) => new()
    {
        Game = Entity(1, "", tags),
        Players =
        {
            new() { ID = 1, GameAccountId = new BnetGameAccountId(0, 0), Player = new() { ID = 2 } },
            new() { ID = 2, GameAccountId = new BnetGameAccountId(0, 77), Player = new() { ID = 3 } },
        },
    };

    /// <summary>
    /// Casts each GAME_TAG to its int and pairs it with its value, keeping the order the caller
    /// gave.
    /// </summary>
    private static Network.Entity Entity(int id, string card, (GAME_TAG, int)[] tags) =>
        new() { ID = id, CardID = card, Tags = tags.Select(t => new Network.Entity.Tag { Name = (int)t.Item1, Value = t.Item2 }).ToList() };

    public static Network.HistFullEntity Full(int id, string card, params (GAME_TAG, int)[] tags) => new() { Entity = Entity(id, card, tags) };

    public static Network.HistTagChange Tag(int entity, GAME_TAG tag, int value) => new() { Entity = entity, Tag = (int)tag, Value = value };

    /// <summary>
    /// With no entities given, the block gets an empty entity list; the visible-block theory uses
    /// this for its sourceless cases.
    /// </summary>
    public static Network.HistBlockStart Start(HistoryBlock.Type type, params int[] entities) => new() { BlockType = type, Entities = entities.ToList() };

    /// <summary>
    /// Carries no fields; it closes the most recently opened Start in the same stream.
    /// </summary>
    public static Network.HistBlockEnd End() => new();

    /// <summary>The replay server's speed, as the player sets it.</summary>
    public static void Speed(float speed)
    {
        // Formatted invariantly, so 0.5 goes out with a dot whatever the client's culture is.
        ReplayControl.SendUser(FormattableString.Invariant($"speed {speed}"));
        // Compares exactly, which holds for the values the tests use (0.5, 1, 2).
        Assert.True(Game.Until(() => ReplaySpeed.Speed == speed));
    }

    /// <summary>Waits for the queue to empty and a rewind's fixups (0.3 s on) to be done, back at
    /// speed 1 out of combat.</summary>
    public static void Settle()
    {
        // Speed goes back to 1 first, so the rest of the wait runs at normal pace.
        Speed(1);
        // Sets the combat tag on the game entity to 0; tests that raise it rely on this reset.
        Power(Tag(1, (GAME_TAG)1522, 0));
        Assert.True(Game.Until(() => !GameState.Get().HasPowersToProcess() && !ReplaySpeed.ActionBoosting));
        // At 30 frames a second, 15 frames is half a second, which covers the 0.3 s fixups.
        Game.Frames(15);
    }
}

/// <summary>The replay clock, jumps and rewinds in a watched game, and the rules they rest on.</summary>
public class GameplayTests : IClassFixture<WatchedGame>
{
    /// <summary>
    /// The tag these tests treat as the combat phase; 1 puts the game in combat and Settle writes
    /// 0.
    /// </summary>
    private static readonly GAME_TAG Combat = (GAME_TAG)1522;
    /// <summary>
    /// Read through GameState on every use rather than kept.
    /// </summary>
    private static PowerQueue Queue => GameState.Get().GetPowerProcessor().GetPowerQueue();

    [Fact]
    public void TheReplayClockScalesHoldsWalksAndBoostsTheGame()
    {
        WatchedGame.Speed(2);
        // Time.timeScale follows the new speed only on a later frame.
        Game.Frames(1);
        Assert.Equal(2f, Time.timeScale);
        // The mulligan's and the turn's timers run on the replay's clock: 30 frames (1 s) take 2 s off,
        // and 21 s left lights the rope (20 s) after half a second.
        WatchedGame.Power(WatchedGame.Tag(1, GAME_TAG.STEP, (int)TAG_STEP.BEGIN_MULLIGAN));
        // The STEP change must be processed before the timer update so the update lands on the
        // mulligan.
        Game.Frames(1);
        GameState.Get().OnTurnTimerUpdate(new Network.TurnTimerInfo { Seconds = 30, Turn = 3, Show = true });
        Game.Frames(30);
        // A precision of 1 accepts 28 within rounding at one decimal place.
        Assert.Equal(28f, Gameplay.Get().GetMulliganTimer().ComputeCountdownRemainingSec(), 1);
        WatchedGame.Power(WatchedGame.Tag(1, GAME_TAG.STEP, (int)TAG_STEP.MAIN_ACTION));
        Game.Frames(1);
        GameState.Get().OnTurnTimerUpdate(new Network.TurnTimerInfo { Seconds = 21, Turn = 3, Show = true });
        // The rope lights at 20 s, 1 replay second after the 21 s update. At speed 2 that is 15
        // frames, so it is still off after 14 frames (0.93 replay s) and on after 16 (1.07 replay
        // s).
        Game.Frames(14);
        Assert.False(TurnTimer.Get().IsRopeActive());
        Game.Frames(2);
        Assert.True(TurnTimer.Get().IsRopeActive());
        // Moving minion 20 to zone 1 inside a PLAY block is a visible action, which starts the
        // boost.
        WatchedGame.Power(WatchedGame.Start(PLAY, 20), WatchedGame.Tag(20, GAME_TAG.ZONE, 1), WatchedGame.End());
        Assert.True(Game.Until(() => ReplaySpeed.ActionBoosting));
        Game.Frames(1);
        // The boost doubles the clock on top of speed 2, giving 4.
        Assert.Equal(4f, Time.timeScale);

        // Below speed 1 in a combat the next visible block waits; a step walks one.
        WatchedGame.Power(WatchedGame.Tag(1, Combat, 1));
        Assert.True(Game.Until(() => !GameState.Get().HasPowersToProcess()));
        WatchedGame.Speed(0.5f);
        // Each ATTACK arrives in its own packet, so the two are queued as separate task lists.
        WatchedGame.Power(WatchedGame.Start(ATTACK, 10), WatchedGame.End());
        WatchedGame.Power(WatchedGame.Start(ATTACK, 11), WatchedGame.End());
        // Both held: two queued and none running.
        Assert.True(Game.Until(() => Queue.Count == 2 && GameState.Get().GetPowerProcessor().GetCurrentTaskList() == null));
        Game.Frames(30);
        // Thirty more frames change nothing, so the hold is not a delay.
        Assert.Equal(2, Queue.Count);
        // Return steps exactly one block out of the queue.
        Game.Press(KeyCode.Return);
        Assert.True(Game.Until(() => Queue.Count == 1 && GameState.Get().GetPowerProcessor().GetCurrentTaskList() == null));
        Game.Frames(30);
        Assert.Equal(1, Queue.Count);
        // An update for turn 3 with 0 seconds and Show false replaces the timer set above before
        // Settle.
        GameState.Get().OnTurnTimerUpdate(new Network.TurnTimerInfo { Turn = 3 });
        WatchedGame.Settle();
    }

    [Fact]
    public void AJumpDrainsTheOldTimelineAndARewindIsPutRight()
    {
        // log is called later to read what has been logged since this point.
        var log = Game.LogFrom();
        // A block whose card never comes keeps the client stuck: in a watch it does not reconnect.
        WatchedGame.Power(WatchedGame.Start(PLAY, 99), WatchedGame.End());
        Game.Frames(2);
        // Setting the private stuck timer to 30 makes the stuck check act on the next frame
        // instead of waiting.
        Traverse.Create(GameState.Get()).Field("m_reconnectIfStuckTimer").SetValue(30f);
        Game.Frames(1);
        Assert.Contains("would reconnect; dropped instead", log());
        // The connection to the game server is still up, since the reconnect was dropped.
        Assert.True(Network.Get().IsConnectedToGameServer());
        // Creating entity 99 lets the stalled block finish.
        WatchedGame.Power(WatchedGame.Full(99, "MINION_C", (GAME_TAG.CARDTYPE, 4)));
        Assert.True(Game.Until(() => !GameState.Get().HasPowersToProcess()));

        // The tech-level counter read before the rewind; it is null here, and the rebuilt game
        // entity has one after the rewind.
        var oldCounter = Traverse.Create(GameState.Get().GetGameEntity()).Field<Notification>("m_techLevelCounter").Value;
        GameState.Get().OnTurnTimerUpdate(new Network.TurnTimerInfo { Seconds = 20, Turn = 3, Show = true });
        WatchedGame.Power(WatchedGame.Start(ATTACK, 10), WatchedGame.End());
        WatchedGame.Power(WatchedGame.Start(ATTACK, 11), WatchedGame.End());
        // Two resets in a row, so the earlier one is stale by the time it is reached, which the
        // log below records as skipped.
        for (var i = 0; i < 2; i++)
            WatchedGame.Power(WatchedGame.Start(GAME_RESET, 1),
                new Network.HistResetGame { CreateGame = WatchedGame.Create((GAME_TAG.STEP, 10), (GAME_TAG.TURN, 3), (Combat, 1)) },
                WatchedGame.End());
        // This is the last fixup logged, so every earlier line is in place once it appears.
        Assert.True(Game.Until(() => log().Contains("After rewind: timer re-fired")));
        foreach (var line in new[] { "draining", "Stale reset skipped", "Drain done: skipped 2 spell controller(s)", "rope killed",
            "the BG phase set to combat", "leaderboard re-read", "After rewind: opponent p1", "After rewind: turn start" })
            Assert.Contains(line, log());
        Assert.True(oldCounter == null);
        Assert.False(Traverse.Create(GameState.Get().GetGameEntity()).Field<Notification>("m_techLevelCounter").Value == null);
        GameState.Get().OnTurnTimerUpdate(new Network.TurnTimerInfo { Turn = 3 });
        WatchedGame.Settle();
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void AChildBlockIsTopLevelWhenItsParentWasOpenBeforeIt(bool sameArrival, bool topLevel)
    {
        // With one arrival, both blocks open in the same packet. With two arrivals, PLAY is
        // already open when DEATHS comes. In both cases the two Ends close DEATHS first and then
        // PLAY.
        if (sameArrival) WatchedGame.Power(WatchedGame.Start(PLAY, 21), WatchedGame.Start(DEATHS, 21), WatchedGame.End(), WatchedGame.End());
        else
        {
            WatchedGame.Power(WatchedGame.Start(PLAY, 21));
            WatchedGame.Power(WatchedGame.Start(DEATHS, 21), WatchedGame.End(), WatchedGame.End());
        }
        // Exactly one queued task list is the DEATHS block; Single fails if the queue split it or
        // lost it.
        var child = Enumerable.Range(0, Queue.Count).Select(i => Queue[i]).Single(l => l.GetBlockType() == DEATHS);
        Assert.Equal(topLevel, OpenBlocks.IsTopLevel(child));
        WatchedGame.Settle();
    }

    [Theory]
    [InlineData(ATTACK, 0, true)]
    [InlineData(PLAY, 21, true)]
    [InlineData(TRIGGER, 30, false)]
    [InlineData(POWER, 31, false)]
    [InlineData(POWER, 0, false)]
    public void OnlyAttacksDeathsAndRealCardsAreVisibleBlocks(HistoryBlock.Type type, int source, bool visible)
    {
        // Entity 30 gets card "ENCHANT" with CARDTYPE 6, and entity 31 gets an empty card id;
        // these are the two non-visible sources in the data.
        WatchedGame.Power(WatchedGame.Full(30, "ENCHANT", (GAME_TAG.CARDTYPE, 6)), WatchedGame.Full(31, ""));
        var start = source == 0 ? WatchedGame.Start(type) : WatchedGame.Start(type, source);
        // IsVisibleBlock is private and static, so it is called by reflection with a null target
        // and the start packet.
        Assert.Equal(visible, (bool)AccessTools.Method(typeof(ReplaySpeed), "IsVisibleBlock").Invoke(null, new object[] { start }));
    }

    [Theory]
    [InlineData(true, 1, 2, 1, false)]
    [InlineData(true, 0, 0, 0, true)]
    [InlineData(false, 0, 0, 0, true)]
    public void AStepWalksTheBlocksTheServerMovedOrWaitsForTheScreenToSettle(bool walkPhase, int played, int reply, int walk, bool settling)
    {
        WatchedGame.Power(WatchedGame.Tag(1, Combat, walkPhase ? 1 : 0));
        WatchedGame.Speed(0.5f);
        // Marks a move before any reply arrives, so combat blocks started after it count against
        // the reply.
        ReplaySpeed.NoteMove(3);
        for (var i = 0; i < played; i++) ReplaySpeed.OnCombatBlockStart(WatchedGame.Start(ATTACK, 10));
        // In the first case the reply is 2 and one block has already started, which leaves 1 to
        // walk and no settling. With nothing played and a reply of 0, nothing is walked and the
        // screen settles instead.
        ReplaySpeed.OnMoveReply(reply);
        Assert.Equal(walk, ReplaySpeed.BlockWalk);
        Assert.Equal(settling, ReplaySpeed.MoveSettling);
        // Settling ends 0.3 s after the move's second with nothing queued.
        Game.Frames(38);
        Assert.Equal(settling, ReplaySpeed.MoveSettling);
        Game.Frames(3);
        Assert.False(ReplaySpeed.MoveSettling);
        ReplaySpeed.NoteMove();
        WatchedGame.Settle();
    }

    [Fact]
    public void ADrainThatCannotEmptyTheQueueGivesUpAfterFiveSeconds()
    {
        var log = Game.LogFrom();
        // Entity 98 does not exist yet, so this PLAY block stalls with the ATTACK behind it.
        WatchedGame.Power(WatchedGame.Start(PLAY, 98), WatchedGame.End());
        WatchedGame.Power(WatchedGame.Start(ATTACK, 10), WatchedGame.End());
        // The reset must arrive while PLAY is the running task, so the drain has something it
        // cannot empty.
        Assert.True(Game.Until(() => GameState.Get().GetPowerProcessor().GetCurrentTaskList()?.GetBlockType() == PLAY));
        WatchedGame.Power(WatchedGame.Start(GAME_RESET, 1), new Network.HistResetGame { CreateGame = WatchedGame.Create((GAME_TAG.STEP, 10), (GAME_TAG.TURN, 3)) }, WatchedGame.End());
        Assert.True(SeekDrain.Draining);
        // 5 s at 30 frames a second is 150 frames, so the drain is still on at 149 and has given
        // up by 151.
        Game.Frames(149);
        Assert.True(SeekDrain.Draining);
        Game.Frames(2);
        Assert.False(SeekDrain.Draining);
        Assert.Contains("Drain gave up after 5 s", log());
        // Creating entity 98 frees the stalled block before Settle.
        WatchedGame.Power(WatchedGame.Full(98, "MINION_D", (GAME_TAG.CARDTYPE, 4)));
        WatchedGame.Settle();
    }

    [Theory]
    [InlineData(30f, "timer re-fired, 20 s left on turn 3")]
    [InlineData(3f, "timer re-fired, 1 s left on turn 3")]
    [InlineData(0.5f, "no timer to re-fire")]
    public void ARefiredTimerKeepsTheTimeLeftOnTheReplaysClock(float seconds, string said)
    {
        // Speed 2 makes the 150 frames below 5 real seconds but 10 on the replay's clock.
        WatchedGame.Speed(2);
        var log = Game.LogFrom();
        var gs = GameState.Get();
        // Held across a reset: 30 held seconds minus 10 replay seconds leaves the 20 the log
        // reports. The 3 s case is logged as 1 s left, and 0.5 s leaves no timer.
        RopeOnReplayClock.HoldTimerAcrossReset(gs, new Network.TurnTimerInfo { Seconds = seconds, Turn = 3, Show = true });
        Game.Frames(150);
        RopeOnReplayClock.RefireTimer(gs);
        Assert.Contains(said, log());
        gs.OnTurnTimerUpdate(new Network.TurnTimerInfo { Turn = 3 });
        WatchedGame.Settle();
    }

    [Fact]
    public void TheLeaderboardIsReadAgainFromThePlacesTheHeroesHoldNow()
    {
        // A third hero, 12, with leaderboard place 3.
        WatchedGame.Power(WatchedGame.Full(12, "HERO_C", (GAME_TAG.CARDTYPE, 3), (GAME_TAG.PLAYER_ID, 5), (GAME_TAG.PLAYER_LEADERBOARD_PLACE, 3)));
        // A snapshot sets the places again without the changes the leaderboard follows.
        WatchedGame.Power(WatchedGame.Full(10, "HERO_A", (GAME_TAG.PLAYER_LEADERBOARD_PLACE, 3)),
            WatchedGame.Full(12, "HERO_C", (GAME_TAG.PLAYER_LEADERBOARD_PLACE, 0)));
        // RefreshLeaderboard is private and static, so it is called by reflection with the
        // GameState.
        AccessTools.Method(typeof(AfterRewindFixups), "RefreshLeaderboard").Invoke(null, new object[] { GameState.Get() });
        // Ordered by the places held now: 11 keeps 2, 10 now holds 3, and 12 with place 0 comes
        // last.
        Assert.Equal(new[] { 11, 10, 12 }, PlayerLeaderboardManager.Get().GetTeams().Select(t => t.GetTiles()[0].Entity.GetEntityId()));
        // Gives hero 10 back place 1, since the fixture's game is shared with the other tests in
        // the class.
        WatchedGame.Power(WatchedGame.Full(10, "HERO_A", (GAME_TAG.PLAYER_LEADERBOARD_PLACE, 1)));
    }
}

/// <summary>A watch in the game: the watched account's side is the friendly one.</summary>
public class SpectatorGameTests : IClassFixture<WatchedGame>
{
    [Fact]
    public void TheWatchedAccountIsFriendly()
    {
        // Player 2 carries account 77 in Create, the account being watched.
        Assert.True(GameState.Get().GetPlayer(2).IsFriendlySide());
        Assert.False(GameState.Get().GetPlayer(1).IsFriendlySide());
    }
}
