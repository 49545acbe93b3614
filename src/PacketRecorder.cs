using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace HsPuzzleBridge;

/// <summary>
/// Everything in both directions between Hearthstone and the game server, one line per
/// packet, written to the plugin's recordings folder.
///
/// A match through Hearthstone's own normal Battlegrounds queue is not something anyone
/// can be asked to reproduce, so this captures it whenever played rather than on demand.
/// </summary>
internal static class PacketRecorder
{
    /// <summary>
    /// A recording of the same game that still exists and is no older than this is
    /// continued rather than a new one started.
    /// </summary>
    private const double ResumeWithinHours = 3.0;

    private static readonly object Gate = new();
    private static StreamWriter _writer;
    private static Stopwatch _clock;
    private static long _clockOffset;
    private static int _seq;
    private static bool _skipping;

    /// <summary>One recording per game: connecting to a game that was recorded recently
    /// continues its file, any other connection starts a new one.</summary>
    public static void StartSession(string metaJson, uint gameHandle, bool local, bool spectating)
    {
        lock (Gate)
        {
            CloseLocked();
            // Read live, so editing the config works. The last game's file is closed either way, so
            // turning the recorder on during this game does not write into it.
            if (!Plugin.RecorderEnabled.Value) { _skipping = false; return; }
            // Local sessions follow their own setting; a spectated game on a real server is never
            // recorded.
            _skipping = local ? !Plugin.RecordLocalSessions.Value : spectating;
            if (_skipping)
            {
                if (!local)
                    Plugin.Log.LogInfo($"Spectating game {gameHandle}: not recorded");
                return;
            }

            Directory.CreateDirectory(Plugin.Recordings);

            // Local sessions always start a fresh file, because their game handle comes from
            // config and may repeat for unrelated games.
            var existing = local ? null : FindRecording(gameHandle);
            if (existing != null && Resume(existing))
            {
                WriteLocked("{\"kind\":\"reconnect\"," + metaJson + "}");
                Plugin.Log.LogInfo($"Game {gameHandle} again: recording continues in {existing}");
                return;
            }

            var path = Path.Combine(Plugin.Recordings,
                $"{DateTime.Now:yyyyMMdd_HHmmss}_game{gameHandle}.jsonl");
            // UTF-8 without a BOM, so the first line is plain JSON. AutoFlush keeps the file
            // complete up to the last packet if the process dies.
            _writer = new StreamWriter(path, false, new UTF8Encoding(false)) { AutoFlush = true };
            _clock = Stopwatch.StartNew();
            _clockOffset = 0;
            _seq = 0;
            WriteLocked("{\"kind\":\"connect\"," + metaJson + "}");
            Plugin.Log.LogInfo($"Recording game packets to {path}");
        }
    }

    /// <summary>
    /// The newest recording of this game, if it was written recently enough to still
    /// be the same watch.
    /// </summary>
    private static string FindRecording(uint gameHandle)
    {
        try
        {
            string newest = null;
            var newestTime = DateTime.MinValue;
            foreach (var file in Directory.GetFiles(Plugin.Recordings, $"*_game{gameHandle}.jsonl"))
            {
                var written = File.GetLastWriteTimeUtc(file);
                // Using <= keeps the first of several files with the same time, so which file wins
                // is decided by directory order.
                if (written <= newestTime) continue;

                newest = file;
                newestTime = written;
            }

            // Compared in UTC, so a change of clock or time zone does not affect the 3-hour
            // window.
            return newest != null && (DateTime.UtcNow - newestTime).TotalHours < ResumeWithinHours
                ? newest : null;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Looking for a recording to continue: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Reopens a recording for appending and carries on from where it stopped: the
    /// sequence number continues and offsets are raised by how long nothing was being
    /// recorded, so the file stays one timeline however many times the watcher ran.
    /// </summary>
    private static bool Resume(string path)
    {
        try
        {
            string last = null, before = null;
            var endsWithNewline = true;

            using (var reader = new StreamReader(path, new UTF8Encoding(false)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0) continue;
                    before = last;
                    last = line;
                }
            }

            using (var stream = File.OpenRead(path))
            {
                if (stream.Length > 0)
                {
                    stream.Seek(-1, SeekOrigin.End);
                    endsWithNewline = stream.ReadByte() == '\n';
                }
            }

            // A partial final line, left by a process that died mid-write, is not a line:
            // the numbers are read from the one before it, and a newline closes it off.
            if (endsWithNewline) before = last;

            // Without a usable line the file starts again at seq 0 and ms 0. A field that is
            // missing parses as 0 instead of failing.
            var sequence = before != null ? (int)JsonNumber(before, "\"seq\":") + 1 : 0;
            var offset = before != null ? JsonNumber(before, "\"ms\":") : 0;
            // Clamped below at zero, so a write time set in the future never moves the timeline
            // backwards.
            var elapsed = (long)(DateTime.UtcNow - File.GetLastWriteTimeUtc(path)).TotalMilliseconds;

            _writer = new StreamWriter(path, true, new UTF8Encoding(false)) { AutoFlush = true };
            if (!endsWithNewline) _writer.WriteLine();
            _clock = Stopwatch.StartNew();
            _clockOffset = offset + Math.Max(0L, elapsed);
            _seq = sequence;
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't continue {path}, starting a new recording: {e.Message}");
            // Drops a writer half-opened by the failure, so the caller's new file does not sit on
            // top of it.
            CloseLocked();
            return false;
        }
    }

    private static long JsonNumber(string line, string key)
    {
        var start = line.IndexOf(key, StringComparison.Ordinal);
        if (start < 0) return 0;

        start += key.Length;
        var end = start;
        while (end < line.Length && char.IsDigit(line[end])) end++;
        return long.TryParse(line.Substring(start, end - start), out var value) ? value : 0;
    }

    /// <summary>A packet. <paramref name="dir"/> is "c2s" or "s2c".</summary>
    public static void Packet(string dir, int type, byte[] body, int offset, int count)
    {
        if (!Plugin.RecorderEnabled.Value) return;

        lock (Gate)
        {
            // While a session is skipped, packets are dropped on purpose instead of going to a
            // fallback file.
            if (_skipping) return;
            // A packet with no recording to put it in is a packet lost to us entirely,
            // so one opens up rather than the packet being discarded.
            if (_writer == null) StartSessionUnlocked();

            // A null body is written with an empty payload but still with its stated length.
            var base64 = body == null ? "" : Convert.ToBase64String(body, offset, count);
            WriteLocked($"{{\"kind\":\"packet\",\"dir\":\"{dir}\",\"type\":{type}," +
                $"\"len\":{count},\"body\":\"{base64}\"}}");
        }
    }

    /// <summary>A plugin-side landmark, written into the file in time order, so a
    /// recording can be read against what the plugin did rather than only what
    /// crossed the wire.</summary>
    public static void Note(string text)
    {
        if (!Plugin.RecorderEnabled.Value) return;   // read live, so editing the config works
        lock (Gate)
        {
            if (_writer == null || _skipping) return;
            WriteLocked("{\"kind\":\"note\",\"text\":" + Json.Str(text) + "}");
        }
    }

    public static void Close()
    {
        lock (Gate) CloseLocked();
    }

    private static void StartSessionUnlocked()
    {
        Directory.CreateDirectory(Plugin.Recordings);
        var path = Path.Combine(Plugin.Recordings, $"{DateTime.Now:yyyyMMdd_HHmmss}_nosession.jsonl");
        _writer = new StreamWriter(path, false, new UTF8Encoding(false)) { AutoFlush = true };
        _clock = Stopwatch.StartNew();
        _clockOffset = 0;
        _seq = 0;
        Plugin.Log.LogWarning($"Packet seen before any GotoGameServer; recording to {path}");
    }

    private static void WriteLocked(string jsonObject)
    {
        // Prepend the envelope by splicing into the already-built object, which avoids
        // reparsing JSON on every packet just to add two fields.
        var head = $"{{\"seq\":{_seq++},\"ms\":{_clockOffset + _clock.ElapsedMilliseconds},";
        _writer.WriteLine(head + jsonObject.Substring(1));
    }

    private static void CloseLocked()
    {
        if (_writer == null) return;
        // The writer is cleared even if closing fails, so the next session never writes into a
        // broken stream.
        try { _writer.Flush(); _writer.Dispose(); }
        catch (Exception e) { Plugin.Log.LogError("Closing recording failed: " + e); }
        _writer = null;
    }
}

/// <summary>Just enough JSON string escaping for the few free-text fields we write.</summary>
internal static class Json
{
    public static string Str(string s)
    {
        if (s == null) return "null";

        var sb = new StringBuilder(s.Length + 2).Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                    else sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }
}
