/*
 * Keeps three lists of recorded games (recent, saved, imported), each parsed from the .catalog.txt
 * in its folder into Entry objects, and starts watching a chosen game. Open creates the imported
 * folder, moves loose recordings into the split folder layout, loads every view and asks the
 * server process to scan the catalog. Update reloads the rows when a scan finishes while the
 * library is open and, during a watch, resends `load <id>` every 0.3 s for up to 30 s.
 * OnLibraryStatus, called from ReplayControl's reply loop, ends the watch on an error or ready
 * reply for that id, and on ready starts a Battlegrounds game search. SetRow rewrites a catalog
 * through a temporary file and then reloads everything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Blizzard.GameService.SDK.Client.Integration;
using HsPuzzleBridge.Localization;
using PegasusShared;
using UnityEngine;

namespace HsPuzzleBridge
{
    // The in-game library of recorded games: one view per folder, each read from the
    // folder's .catalog.txt. Watch asks the replay server to load a game and joins the
    // lobby once the server says it is ready.
    internal static class ReplayLibrary
    {
        /// <summary>
        /// Interval between `load` requests while a watch waits for the server.
        /// </summary>
        private const float PollSeconds = 0.3f;

        // One list of games: a folder's .catalog.txt with a row per game,
        // "id|start|hero|place|turns|minutes|rating|change", optionally followed by the
        // opening board, hero powers, trinkets, hand, quest progress and icon tags.
        public sealed class View
        {
            /// <summary>
            /// Name is used in log messages, while TitleKey is looked up in Strings for the visible
            /// title.
            /// </summary>
            public readonly string Name;
            public readonly string TitleKey;
            public string Title => Strings.T(TitleKey);
            /// <summary>
            /// Raised each time Entries is rebuilt from changed text; Loaded and RowsText let
            /// LoadRows skip a file that has not changed.
            /// </summary>
            public int Version;
            public bool Loaded;
            public string RowsText;
            public readonly List<Entry> Entries = new List<Entry>();
            public View(string name, string titleKey) { Name = name; TitleKey = titleKey; }
        }
        public static readonly View Recent = new View("recent", "page.title.recent");
        public static readonly View Saved = new View("saved", "page.title.saved");
        public static readonly View Imported = new View("imported", "page.title.imported");
        /// <summary>
        /// The order of this array sets the cycle that Next and Prev walk.
        /// </summary>
        public static readonly View[] Views = { Recent, Saved, Imported };
        public static View Current { get; private set; } = Recent;
        /// <summary>
        /// Next wraps from Imported to Recent; Prev from Recent gives (0 + 3 - 1) % 3 = 2, which is
        /// Imported.
        /// </summary>
        public static View Next => Views[(Array.IndexOf(Views, Current) + 1) % Views.Length];
        public static View Prev => Views[(Array.IndexOf(Views, Current) + Views.Length - 1) % Views.Length];
        public static List<Entry> Entries => Current.Entries;

        public sealed class Entry
        {
            public string Id, Start, Hero;
            public int Place, Turns, Minutes;
            // Local rating before the game and its change, then the optional columns of the row.
            public int? Rating, Change;
            public readonly List<Minion> Board = new List<Minion>();
            public readonly List<Minion> Hand = new List<Minion>();
            public readonly List<string> HeroPowers = new List<string>();
            public readonly List<string> Trinkets = new List<string>();
            public readonly List<string> HpQuest = new List<string>();
            /// <summary>
            /// Slot name mapped to tag/value pairs from the row's last column; TagsOf returns null
            /// for a slot that is absent.
            /// </summary>
            public readonly Dictionary<string, List<KeyValuePair<int, int>>> IconTags = new Dictionary<string, List<KeyValuePair<int, int>>>();
            public List<KeyValuePair<int, int>> TagsOf(string slot) => IconTags.TryGetValue(slot, out var t) ? t : null;
            public Entry() { }
        }
        // A minion as a row's card field carries it: card id, attack, health, golden, and
        // its keywords (empty when the minion has none).
        public sealed class Minion
        {
            public string Card;
            public int Attack, Health;
            public bool Golden;
            public string Keywords = "";
        }

        /// <summary>
        /// Matches eight digits, an underscore, six digits, an underscore and a name ending in
        /// .jsonl or .jsonl.gz; only such files are moved between folders.
        /// </summary>
        private static readonly Regex RecordingName = new Regex(@"^\d{8}_\d{6}_.+\.jsonl(\.gz)?$");

        public static string SavedRoot => Plugin.SavedDir.Value;
        public static bool HasSavedDir => !string.IsNullOrEmpty(SavedRoot) && System.IO.Directory.Exists(SavedRoot);
        public static string RecentDir => System.IO.Path.Combine(SavedRoot, "Recent");
        public static string SavedDir => System.IO.Path.Combine(SavedRoot, "Saved");
        /// <summary>
        /// Without a saved root, imported games fall back to Plugin.Logs.
        /// </summary>
        public static string ImportedDir => HasSavedDir ? System.IO.Path.Combine(SavedRoot, "Imported") : Plugin.Logs;

        /// <summary>
        /// Saved has no folder without a saved root, and Recent reads Plugin.Recordings rather than
        /// RecentDir.
        /// </summary>
        public static string FolderOf(View view)
        {
            if (view == Saved) return HasSavedDir ? SavedDir : null;
            if (view == Imported) return ImportedDir;
            return Plugin.Recordings;
        }
        public static string RowsPath(View view)
        {
            var folder = FolderOf(view);
            // A view with no folder has no catalog path, and callers treat null as "nothing to
            // read or write".
            return folder == null ? null : System.IO.Path.Combine(folder, RowsFile);
        }
        private const string RowsFile = ".catalog.txt";

        // Adds a game's row to the Saved catalog, copied from Recent or Imported, or removes it.
        public static void SetSavedRow(string id, bool saved)
        {
            if (!saved)
            {
                SetRow(Saved, id, null);
                return;
            }
            // A row copied into Saved comes from Recent first and from Imported only when Recent
            // has none.
            var row = RowOf(Recent, id) ?? RowOf(Imported, id);
            if (row == null)
            {
                Plugin.Log.LogWarning($"Replays: no row to copy for {id}");
                return;
            }
            SetRow(Saved, id, row);
        }

        /// <summary>
        /// Searches the cached RowsText, not the file, so the result is only as fresh as the last
        /// LoadRows.
        /// </summary>
        private static string RowOf(View view, string id)
        {
            foreach (var line in (view.RowsText ?? "").Split('\n'))
                if (line.StartsWith(id + "|")) return line.TrimEnd('\r');
            return null;
        }

        // Replaces a game's row in a view's catalog (removes it when row is null), rows sorted newest first.
        public static void SetRow(View view, string id, string row)
        {
            var file = RowsPath(view);
            // Saved without a saved root is silently left alone.
            if (file == null) return;
            try
            {
                var rows = new List<string>();
                if (System.IO.File.Exists(file))
                    foreach (var line in System.IO.File.ReadAllText(file).Split('\n'))
                        if (line.Trim().Length > 0 && !line.StartsWith(id + "|")) rows.Add(line.TrimEnd('\r'));
                if (row != null) rows.Add(row);
                // Descending ordinal order of the whole row text, so a row starting "b|" comes
                // before one starting "a|".
                rows.Sort((a, b) => string.CompareOrdinal(b, a));
                var temp = file + ".tmp";
                // The new text is written to a temporary file first; File.Replace then swaps it
                // in, or Move puts it in place when there was no catalog.
                System.IO.File.WriteAllText(temp, string.Join("\n", rows.ToArray()));
                if (System.IO.File.Exists(file)) System.IO.File.Replace(temp, file, null);
                else System.IO.File.Move(temp, file);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Replays: can't update the {view.Name} rows: {e.Message}"); }
            // All views reload even when the write failed, so the lists match what is on disk.
            LoadRows();
        }

        // Ids that have a recording in the Saved folder.
        public static readonly HashSet<string> SavedIds = new HashSet<string>();
        // Ids in the Recent folder's catalog, seed rows left out.
        public static readonly HashSet<string> RecentIds = new HashSet<string>();
        /// <summary>
        /// The mission id passed to FindGame when a watched game is ready.
        /// </summary>
        private const int BgSoloMission = 3459;

        /// <summary>
        /// With a saved root, moves recordings from the root into Saved, from Plugin.Logs into
        /// Imported, and from the default recordings folder into Recent when no recordings folder
        /// is configured.
        /// </summary>
        public static void SplitSavedDir()
        {
            if (!HasSavedDir) return;
            MoveGames(SavedRoot, SavedDir);
            MoveGames(Plugin.Logs, ImportedDir);
            if (Plugin.RecordingsDir.Value.Length == 0)
                MoveGames(Plugin.DefaultRecordings, RecentDir);
        }

        private static void MoveGames(string from, string to)
        {
            try
            {
                System.IO.Directory.CreateDirectory(to);
                if (!System.IO.Directory.Exists(from)) return;
                // Catalog files move only when the destination has no catalog yet, so an existing
                // one is never replaced.
                var seeding = !System.IO.File.Exists(System.IO.Path.Combine(to, RowsFile));
                var moved = 0;
                foreach (var file in System.IO.Directory.GetFiles(from))
                {
                    var name = System.IO.Path.GetFileName(file);
                    if (!RecordingName.IsMatch(name) && !(seeding && name.StartsWith(".catalog."))) continue;
                    var dest = System.IO.Path.Combine(to, name);
                    // A file whose name already exists at the destination stays where it is.
                    if (System.IO.File.Exists(dest)) continue;
                    // A file that can't be moved is logged and skipped, and the rest are still
                    // moved.
                    try { System.IO.File.Move(file, dest); moved++; }
                    catch (System.IO.IOException e) { Plugin.Log.LogWarning($"Replays: can't move {name} yet: {e.Message}"); }
                }
                if (moved > 0) Plugin.Log.LogInfo($"Replays: moved {moved} files from {from} to {to}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Replays: can't move the games from {from} to {to}: {e.Message}"); }
        }

        // The timeline file a folder keeps for an id, gz'd or not; null when there is none.
        public static string RecordingIn(string folder, string id)
        {
            if (string.IsNullOrEmpty(folder)) return null;
            // The .jsonl.gz file is preferred when both exist.
            foreach (var ext in new[] { ".jsonl.gz", ".jsonl" })
            {
                var path = System.IO.Path.Combine(folder, id + ext);
                if (System.IO.File.Exists(path)) return path;
            }
            return null;
        }

        // Rebuilds SavedIds from the Saved folder's files and RecentIds from the Recent catalog.
        public static void RefreshIds()
        {
            SavedIds.Clear();
            if (HasSavedDir)
            {
                try
                {
                    foreach (var file in System.IO.Directory.GetFiles(SavedDir, "*.jsonl*"))
                    {
                        var name = System.IO.Path.GetFileName(file);
                        // The id is the file name without its extension; other names that merely
                        // contain ".jsonl" are skipped.
                        if (name.EndsWith(".jsonl.gz")) SavedIds.Add(name.Substring(0, name.Length - ".jsonl.gz".Length));
                        else if (name.EndsWith(".jsonl")) SavedIds.Add(name.Substring(0, name.Length - ".jsonl".Length));
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Replays: can't list the saved folder: {e.Message}"); }
            }
            RecentIds.Clear();
            try
            {
                // Read from disk rather than from Recent.RowsText.
                var file = System.IO.Path.Combine(Plugin.Recordings, RowsFile);
                if (System.IO.File.Exists(file))
                    foreach (var line in System.IO.File.ReadAllLines(file))
                    {
                        var cut = line.IndexOf('|');
                        // Lines without a '|', or starting with one, are skipped as well.
                        if (cut <= 0 || line.Contains("_seed")) continue; // seed rows are not openable games
                        RecentIds.Add(line.Substring(0, cut));
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Replays: can't read the recent rows: {e.Message}"); }
        }

        public static void Close()
        {
            // With the library closed, a finished scan no longer reloads the rows.
            _open = false;
        }

        // Starts watching a game: Update polls the server with `load` until it answers,
        // then OnLibraryStatus joins the lobby.
        public static void Watch(string id)
        {
            // Only one watch at a time; a second call is ignored while the first one waits.
            if (_watchId != null) return;
            if (!BattleNet.IsConnected() || GameMgr.Get().IsFindingGame())
            {
                Fail("library.cantStart");
                return;
            }
            ReplayServerProcess.EnsureRunning();
            _watchId = id;
            _watchStartedAt = Time.unscaledTime;
            // Zero makes the first `load` go out on the next Update.
            _nextPoll = 0f;
            LastError = null;
        }

        private static bool _open;
        private static string _watchId;
        private static float _watchStartedAt, _nextPoll;
        private const float LoadWaitSeconds = 30f;
        public static string WatchingId => _watchId;
        // The game last handed to the lobby for watching.
        public static string PlayingId { get; private set; }
        public static string LastError { get; private set; }

        public static void Update()
        {
            var now = Time.unscaledTime;
            // Rows reload after a catalog scan only while the library is open.
            if (ReplayServerProcess.TakeScanDone() && _open) LoadRows();
            if (_watchId != null && now >= _nextPoll)
            {
                // Counted from Watch, so a server that never answers ends the watch after 30 s and
                // is stopped.
                if (now - _watchStartedAt > LoadWaitSeconds)
                {
                    _watchId = null;
                    Fail("library.tooLong");
                    ReplayServerProcess.Stop("the replay took too long to load");
                    return;
                }
                _nextPoll = now + PollSeconds;
                // Repeated until the server answers; ReplayControl passes the `library=` replies
                // on to OnLibraryStatus.
                ReplayControl.SendSilent("load " + _watchId);
            }
        }

        public static void LoadRows()
        {
            RefreshIds();
            foreach (var view in Views) LoadRows(view);
        }

        private static void LoadRows(View view)
        {
            var file = RowsPath(view);
            string text;
            // A missing file reads as empty text, giving an empty list, while a read error leaves
            // the view as it was.
            try { text = file != null && System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file) : ""; }
            catch (Exception e) { Plugin.Log.LogWarning($"Replays: can't read {file}: {e.Message}"); return; }
            // Unchanged text keeps both the entries and Version, so readers see nothing new.
            if (view.Loaded && text == view.RowsText) return;
            view.RowsText = text;
            var entries = view.Entries;
            entries.Clear();
            foreach (var line in text.Split('\n'))
            {
                var f = line.TrimEnd('\r').Split('|');
                // A row needs the eight fixed columns; blank or shorter lines are skipped.
                if (f.Length < 8) continue;
                // Place, Turns and Minutes fall back to 0, but Rating and Change stay null so a
                // missing rating can be told apart.
                var e = new Entry { Id = f[0], Start = f[1], Hero = f[2], Place = ParseInt(f[3]) ?? 0, Turns = ParseInt(f[4]) ?? 0, Minutes = ParseInt(f[5]) ?? 0, Rating = ParseInt(f[6]), Change = ParseInt(f[7]) };
                // Optional columns are read in order: board, hero powers, trinkets, hand, quest
                // progress, icon tags.
                if (f.Length > 8) ParseCards(f[8], e.Board);
                if (f.Length > 9) e.HeroPowers.AddRange(f[9].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                if (f.Length > 10) e.Trinkets.AddRange(f[10].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                if (f.Length > 11) ParseCards(f[11], e.Hand);
                if (f.Length > 12) e.HpQuest.AddRange(f[12].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                if (f.Length > 13) ParseTags(f[13], e.IconTags);
                entries.Add(e);
            }
            view.Loaded = true;
            view.Version++;
        }

        // slot:tag=value;tag=value,...
        private static void ParseTags(string field, Dictionary<string, List<KeyValuePair<int, int>>> into)
        {
            foreach (var board in field.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var colon = board.IndexOf(':');
                if (colon <= 0) continue;
                var tags = new List<KeyValuePair<int, int>>();
                foreach (var tag in board.Substring(colon + 1).Split(new[] { ';' }))
                {
                    var eq = tag.IndexOf('=');
                    if (eq <= 0) continue;
                    var key = ParseInt(tag.Substring(0, eq));
                    var value = ParseInt(tag.Substring(eq + 1));
                    if (key != null && value != null) tags.Add(new KeyValuePair<int, int>(key.Value, value.Value));
                }
                if (tags.Count > 0) into[board.Substring(0, colon)] = tags;
            }
        }

        private static void ParseCards(string field, List<Minion> cards)
        {
            // "X:3:2:1:taunt" gives card X with 3 attack, 2 health, golden and keywords "taunt";
            // an item with fewer than four parts is skipped, and parts after the fifth are
            // ignored.
            foreach (var card in field.Split(','))
            {
                var part = card.Split(':');
                if (part.Length < 4) continue;
                cards.Add(new Minion { Card = part[0], Attack = ParseInt(part[1]) ?? 0, Health = ParseInt(part[2]) ?? 0, Golden = part[3] == "1", Keywords = part.Length > 4 ? part[4] : "" });
            }
        }

        public static void Open()
        {
            // The imported folder is created before SplitSavedDir moves games into it, and the
            // rows are loaded before the server scan is requested.
            _open = true;
            LastError = null;
            try { System.IO.Directory.CreateDirectory(ImportedDir); }
            catch (Exception e) { Plugin.Log.LogWarning($"Replays: can't create the imported folder: {e.Message}"); }
            SplitSavedDir();
            LoadRows();
            ReplayServerProcess.ScanCatalog();
        }

        public static void Show(View view)
        {
            // Choosing the view already shown does nothing; otherwise every view is reloaded.
            if (view == Current) return;
            Current = view;
            LoadRows();
        }

        public static void OnLibraryStatus(string reply)
        {
            // Replies that arrive while no watch is pending are ignored.
            if (_watchId == null) return;
            // A reply such as "library=ready;id=abc;" yields library "ready" and id "abc"; a reply
            // without an id never matches the watched one.
            var fields = Fields(reply, out _);
            fields.TryGetValue("library", out var state);
            fields.TryGetValue("id", out var id);
            if (id != _watchId) return; // a reply for another game
            if (state == "error")
            {
                _watchId = null;
                fields.TryGetValue("error", out var err);
                fields.TryGetValue("code", out var code);
                fields.TryGetValue("detail", out var detail);
                // A code with its own text in Strings is shown with the detail; any other failure
                // falls back to the general message with the server's error.
                var known = "library.error." + code;
                if (!string.IsNullOrEmpty(code) && Strings.Has(known)) Fail(known, detail);
                else Fail("library.failed", err);
                ReplayServerProcess.Stop("the replay failed to load");
            }
            else if (state == "ready")
            {
                Plugin.Log.LogInfo($"Replays: {id} is ready, joining");
                // The watch ends before joining, so a repeated ready reply is ignored; PlayingId
                // records the game.
                _watchId = null;
                PlayingId = id;
                LocalServer.RequestWatch();
                GameMgr.Get().FindGame(GameType.GT_BATTLEGROUNDS, FormatType.FT_WILD, BgSoloMission, 0, 0L, null, null, false, null, null, 0L, GameType.GT_UNKNOWN, 0);
            }
        }
        private static void Fail(string key, params object[] args)
        {
            // The log gets the English text, while the HUD gets the text from Strings.F.
            LastError = Strings.En(key, args);
            Plugin.Log.LogWarning(LastError);
            try { UIStatus.Get()?.AddError(Strings.F(key, args)); }
            catch (Exception e) { Plugin.Log.LogWarning($"UIStatus: {e.Message}"); }
        }
        /// <summary>
        /// The same "key=value;" rules as ReplayControl.Apply, but values stay strings, a later
        /// duplicate key wins, and rest receives the unparsed tail.
        /// </summary>
        private static Dictionary<string, string> Fields(string reply, out string rest)
        {
            var d = new Dictionary<string, string>();
            rest = reply;
            while (true)
            {
                var semi = rest.IndexOf(';');
                var eq = rest.IndexOf('=');
                if (semi < 0 || eq < 0 || eq > semi) break;
                d[rest.Substring(0, eq)] = rest.Substring(eq + 1, semi - eq - 1);
                rest = rest.Substring(semi + 1);
            }
            return d;
        }
        private static int Int(Dictionary<string, string> d, string key) =>
            d.TryGetValue(key, out var s) && ParseInt(s) is int v ? v : 0;
        private static int? ParseInt(string s) =>
            int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : (int?)null;
    }
}
