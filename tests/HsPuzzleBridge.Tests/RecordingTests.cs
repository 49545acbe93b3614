/*
 * Tests the packet recorder end to end and by its rules. A TcpListener on loopback stands in for a
 * game server: Server starts it and sends framed packets, Join connects the client through
 * Network, and Play waits for the last packet to reach the file before it disconnects and joins
 * the server thread. These must run in that order, since the listener has to be listening before
 * the join. Recordings then reads the JSON lines back by game handle. RecorderRulesTests instead
 * writes a recording by hand with a chosen write time and calls PacketRecorder directly, to check
 * when a file is continued and how its counters carry on.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace HsPuzzleBridge.Tests;

/// <summary>Every game-server join is recorded, packet by packet, both ways.</summary>
public class RecordingTests
{
    /// <summary>
    /// Recordings are named by time and game handle, so the wildcard finds every file of one game.
    /// </summary>
    private static string[] Recordings(uint handle) =>
        Directory.GetFiles(Plugin.Recordings, $"*_game{handle}.jsonl");

    /// <summary>A game server on loopback that sends the given packets to the client that joins and
    /// reads what it sends until it leaves.</summary>
    private static (TcpListener listener, Thread thread) Server(params (int type, byte[] body)[] packets)
    {
        // Port 0 lets the system pick a free port; Join reads it back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var thread = new Thread(() =>
        {
            // Only one client is accepted, and the thread ends once that client leaves.
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            foreach (var (type, body) in packets)
            {
                // Each packet is framed as a 4-byte type, then a 4-byte length, then the body,
                // both numbers in BitConverter's byte order.
                stream.Write(BitConverter.GetBytes(type));
                stream.Write(BitConverter.GetBytes(body.Length));
                stream.Write(body);
            }
            // Reads and drops what the client sends until Read returns 0 at its close, keeping the
            // link open meanwhile so the client's packets can be recorded.
            while (stream.Read(new byte[64]) > 0) { }
        });
        thread.Start();
        return (listener, thread);
    }

    private static void Join(TcpListener listener, uint handle, bool spectator = false)
    {
        // ClientHandle 7 and the mission come back in the recording's connect line.
        var info = new GameServerInfo
        {
            Address = "127.0.0.1", Port = (uint)((IPEndPoint)listener.LocalEndpoint).Port,
            GameHandle = handle, ClientHandle = 7, SpectatorMode = spectator, Mission = 3459,
        };
        Network.Get().GotoGameServer(info, false);
        Assert.True(Network.Get().IsConnectedToGameServer());
    }

    /// <summary>Once, for a recorded game, the server's `last` packet is in the recording, the game
    /// left.</summary>
    private static void Play(Thread server, uint handle = 0, string last = null)
    {
        // the client reads on a thread of its own, and hands each packet on in a frame
        if (last != null) Assert.True(Game.Until(() => File.ReadAllText(Assert.Single(Recordings(handle))).Contains(last)));
        // The disconnect makes the server's Read return 0, which ends its thread; Join waits for
        // that at most 5 seconds.
        Network.Get().DisconnectFromGameServer(Network.DisconnectReason.GAME_OVER);
        server.Join(5000);
    }

    [Fact]
    public void AJoinRecordsEveryPacketBothWaysAndAJoinAgainContinues()
    {
        _ = Game.Folder;
        // Waiting for type 20, sent second on the same stream, means type 19 is in the file as
        // well.
        var (listener, server) = Server((19, new byte[] { 9, 9 }), (20, new byte[0]));
        Join(listener, 901);
        Play(server, 901, "\"type\":20,");
        var file = Assert.Single(Recordings(901));
        var lines = File.ReadAllLines(file);
        Assert.Contains("\"seq\":0,", lines[0]);
        Assert.Contains("\"kind\":\"connect\",\"address\":\"127.0.0.1\"", lines[0]);
        Assert.Contains("\"gameHandle\":901,\"clientHandle\":7,\"spectator\":false,\"mission\":3459,\"local\":false", lines[0]);
        // The client's own send on joining is recorded too, as c2s.
        Assert.Contains(lines, l => l.Contains("\"dir\":\"c2s\",\"type\":1,\"len\":8,\"body\":\"hQMAAAcAAAA=\""));
        Assert.Contains(lines, l => l.Contains("\"dir\":\"s2c\",\"type\":19,\"len\":2,\"body\":\"CQk=\""));
        Assert.Contains(lines, l => l.Contains("\"dir\":\"s2c\",\"type\":20,\"len\":0"));

        (listener, server) = Server((21, new byte[] { 1 }));
        Join(listener, 901);
        Play(server, 901, "\"type\":21,");
        // The rejoin appends to the first file instead of starting a new one.
        Assert.Equal(file, Assert.Single(Recordings(901)));
        var again = File.ReadAllLines(file);
        // Numbering carries on: if the first session wrote 5 lines, the reconnect line is the
        // sixth, with seq 5.
        Assert.Contains($"\"seq\":{lines.Length},", again[lines.Length]);
        Assert.Contains("\"kind\":\"reconnect\"", again[lines.Length]);
        Assert.Contains(again, l => l.Contains("\"type\":21"));
        listener.Stop();
    }

    [Fact]
    public void SpectatingAnotherServerAndWatchingLocallyAreNotRecordedByDefault()
    {
        _ = Game.Folder;
        var (listener, server) = Server((19, new byte[] { 1 }));
        Join(listener, 902, spectator: true);
        // Play is given no packet to wait for, since nothing should be written.
        Play(server);
        Assert.Empty(Recordings(902));
        listener.Stop();

        // The local replay server is known by the settings' host and port.
        var port = Plugin.LocalServerPort.Value;
        (listener, server) = Server((19, new byte[] { 1 }));
        // Pointing the setting at this listener makes the join count as one to the local replay
        // server.
        Plugin.LocalServerPort.Value = ((IPEndPoint)listener.LocalEndpoint).Port;
        try
        {
            Join(listener, 903, spectator: true);
            Play(server);
            Assert.Empty(Recordings(903));
        }
        finally { Plugin.LocalServerPort.Value = port; listener.Stop(); }
    }
}

/// <summary>The recorder's rules for continuing a file.</summary>
public class RecorderRulesTests
{
    /// <summary>
    /// Writes a hand-made recording under an early date with the given last write time, in UTC, so
    /// the recorder's age check sees that time.
    /// </summary>
    private static string Fresh(uint handle, string content, DateTime written)
    {
        _ = Game.Folder;
        var path = Path.Combine(Plugin.Recordings, $"20260101_000000_game{handle}.jsonl");
        File.WriteAllText(path, content);
        File.SetLastWriteTimeUtc(path, written);
        return path;
    }

    [Fact]
    public void APartialLastLineIsClosedAndTheNumbersComeFromTheLineBefore()
    {
        // The third line stops mid-value, and the file was last written 2 seconds ago.
        var path = Fresh(911, "{\"seq\":0,\"ms\":0,\"kind\":\"connect\"}\n{\"seq\":1,\"ms\":5000,\"kind\":\"packet\"}\n{\"seq\":2,\"ms\":60",
            DateTime.UtcNow.AddSeconds(-2));
        PacketRecorder.StartSession("\"address\":\"h\"", 911, false, false);
        PacketRecorder.Packet("s2c", 3, new byte[] { 1 }, 0, 1);
        PacketRecorder.Close();
        var lines = File.ReadAllLines(path);
        // The cut line is kept as it is, and the new line starts on its own line after it.
        Assert.Equal("{\"seq\":2,\"ms\":60", lines[2]);
        // seq 2 is used again because the last whole line has seq 1.
        Assert.StartsWith("{\"seq\":2,\"ms\":", lines[3]);
        Assert.Contains("\"kind\":\"reconnect\"", lines[3]);
        // The clock carries on from the last whole line plus the time nothing was recorded.
        var ms = long.Parse(lines[3].Split(new[] { "\"ms\":" }, StringSplitOptions.None)[1].Split(',')[0]);
        // Worked example: the last whole line's 5000 ms plus about 2000 ms since the write gives
        // about 7000, and the range allows for timing.
        Assert.InRange(ms, 6900, 9000);
        // The packet takes the next number, 3.
        Assert.StartsWith("{\"seq\":3,", lines[4]);
    }

    [Fact]
    public void AFileOlderThanThreeHoursIsNotContinued()
    {
        // 3.1 hours is past the three-hour limit.
        var old = Fresh(912, "{\"seq\":0,\"ms\":0,\"kind\":\"connect\"}\n", DateTime.UtcNow.AddHours(-3.1));
        PacketRecorder.StartSession("\"address\":\"h\"", 912, false, false);
        PacketRecorder.Close();
        // The old file is left with its one line, and a second file is made for the same game.
        Assert.Single(File.ReadAllLines(old));
        Assert.Equal(2, Directory.GetFiles(Plugin.Recordings, "*_game912.jsonl").Length);
    }

    [Fact]
    public void APacketBeforeAnyJoinOpensAFileOfItsOwn()
    {
        _ = Game.Folder;
        // Closes any open session first, so the packet arrives with no join.
        PacketRecorder.Close();
        var before = Directory.GetFiles(Plugin.Recordings, "*_nosession.jsonl");
        // No body array and a length of 6: the line keeps the length and writes an empty body.
        PacketRecorder.Packet("s2c", 4, null, 0, 6);
        PacketRecorder.Close();
        // Except drops the files that existed before, leaving the one this test made.
        var file = Directory.GetFiles(Plugin.Recordings, "*_nosession.jsonl").Except(before).Single();
        Assert.Matches("^\\{\"seq\":0,\"ms\":\\d+,\"kind\":\"packet\",\"dir\":\"s2c\",\"type\":4,\"len\":6,\"body\":\"\"\\}$",
            File.ReadAllText(file).Trim());
    }
}
