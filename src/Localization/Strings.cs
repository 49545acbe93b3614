using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace HsPuzzleBridge.Localization
{
    // The plugin's own texts. Every key that the code names is in the one English table below;
    // a language without its own table reads the English one, and a key missing from the table
    // reads as the key itself, so a slip shows on screen instead of throwing.
    internal static class Strings
    {
        // The tables by the client's locale code. Only English is written so far, so every other
        // language falls back to it (Language.Describe says so in the log).
        private static readonly Dictionary<string, Dictionary<string, string>> Tables;

        // Keys already reported missing or badly formatted, so the log says it once per key and
        // not once a frame.
        private static readonly HashSet<string> Reported = new HashSet<string>();

        static Strings()
        {
            Tables = new Dictionary<string, Dictionary<string, string>>
            {
                { "enUS", English },
                { "enGB", English },
            };
        }

        public static string T(string key)
        {
            if (key == null)
            {
                return "";
            }
            if (Table(Language.Code).TryGetValue(key, out var text) || English.TryGetValue(key, out text))
            {
                return text;
            }
            Report(key, "Localization: no text for key " + key);
            return key;
        }

        // The text with its {0}, {1} ... filled in, numbers and dates in the client's culture.
        public static string F(string key, params object[] args)
        {
            return Format(key, T(key), Texts.Culture, args);
        }

        // A text with the client's plural syntax "|4(singular,plural)": count is {0} and chooses
        // the form, args follow as {1}, {2} ...
        public static string N(string key, int count, params object[] args)
        {
            var text = T(key);
            var all = new object[(args?.Length ?? 0) + 1];
            all[0] = count;
            args?.CopyTo(all, 1);
            // The client picks the form by its own language's rule, which is only right for a text
            // in that language: an English fallback under jaJP would read "3 game" (one form for
            // every count), under ruRU "21 game". So a fallback text takes the English rule.
            if (!HasTable(Language.Code))
            {
                return Format(key, EnglishPlural(text, count), Texts.Culture, all);
            }
            try
            {
                return GameStrings.FormatLocalizedStringWithPlurals(text, GameStrings.MakePlurals(count), all);
            }
            catch (Exception e)
            {
                // The client's formatter failing must not blank the label: the English rule
                // picks the form here instead.
                Report(key, "Localization: the client's plural format failed for " + key + ": " + e.Message);
                return Format(key, EnglishPlural(text, count), Texts.Culture, all);
            }
        }

        // Always English and culture-neutral, whatever the player's language: for the log and the
        // bug reports, which are read by whoever triages them.
        public static string En(string key, params object[] args)
        {
            if (key == null || !English.TryGetValue(key, out var text))
            {
                return key ?? "";
            }
            return Format(key, text, CultureInfo.InvariantCulture, args);
        }

        // Whether the key has a text; the codes that the server and the importer give are only
        // shown through their own text when they have one.
        public static bool Has(string key)
        {
            return key != null && (Table(Language.Code).ContainsKey(key) || English.ContainsKey(key));
        }

        // Whether a language has its own texts, rather than falling back to English.
        internal static bool HasTable(string code)
        {
            return code != null && Tables.ContainsKey(code);
        }

        private static Dictionary<string, string> Table(string code)
        {
            return code != null && Tables.TryGetValue(code, out var table) ? table : English;
        }

        private static string Format(string key, string text, IFormatProvider culture, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return text;
            }
            try
            {
                return string.Format(culture, text, args);
            }
            catch (FormatException e)
            {
                Report(key, "Localization: text " + key + " doesn't take its " + args.Length + " argument(s): " + e.Message);
                return text;
            }
        }

        private static readonly Regex PluralMark = new Regex(@"\|4\(([^,)]*),([^)]*)\)");

        private static string EnglishPlural(string text, int count)
        {
            return PluralMark.Replace(text, m => count == 1 ? m.Groups[1].Value : m.Groups[2].Value);
        }

        private static void Report(string key, string line)
        {
            lock (Reported)
            {
                if (!Reported.Add(key))
                {
                    return;
                }
            }
            Plugin.Log.LogWarning(line);
        }

        // The English texts. {0}, {1} are the arguments the caller gives, in order; in the texts
        // read through N, {0} is the count and "|4(a,b)" its singular and plural.
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            // The Battlegrounds lobby and the rows
            { "lobby.replays", "Replays" },
            { "lobby.watch", "Watch" },
            { "row.length", "{0} |4(turn,turns), {1} min" },

            // The Replays page: titles, tabs, the strip and the empty lists
            { "page.title.recent", "Recent Games" },
            { "page.title.saved", "Saved Games" },
            { "page.title.imported", "Imported Games" },
            { "page.tab.recent", "Recent" },
            { "page.tab.saved", "Saved" },
            { "page.tab.imported", "Imported" },
            { "page.size", "{0} |4(game,games), {1} MB" },
            { "page.settings", "Settings" },
            { "page.import", "Import" },
            { "page.empty.saved", "No saved games yet." },
            { "page.empty.imported", "No imported games yet." },
            // The ? beside an empty list (ShowEmptyTip)
            { "page.emptyTip.title", "How to fill this list" },
            { "page.emptyTip.saved", "Click the star on a game to save it. Saved games are kept however many new games you play." },
            { "page.emptyTip.imported", "Click Import to add replays from files, or copy replay files and press Ctrl+V here." },

            // The sort orders (SortKeys)
            { "sort.newestFirst", "Newest first" },
            { "sort.oldestFirst", "Oldest first" },
            { "sort.bestPlace", "Best place" },
            { "sort.heroName", "Hero name" },
            { "sort.longest", "Longest" },

            // Sharing
            { "share.copied", "Replay copied to the clipboard." },

            // The popups of the page
            { "confirm.remove", "Remove" },
            { "popup.removeImported.title", "Remove this game?" },
            { "popup.removeImported.body", "Its replay will be deleted from Imported." },
            { "popup.removeImported.starred", "It leaves Imported but stays in Saved." },
            { "popup.unsave.title", "Remove from Saved?" },
            { "popup.unsave.body", "The game stays in Recent." },
            { "popup.unsave.staysImported", "The game stays in Imported." },
            { "popup.deleteReplay.title", "Delete this replay?" },
            { "popup.deleteReplay.body", "Recent keeps only your last {0} |4(game,games) and this one is no longer among them, so its replay will be deleted." },
            { "alert.cantImport", "Can't import" },
            { "alert.cantRemove", "Can't remove" },
            { "alert.cantSave", "Can't save" },

            // The saved-games folder and the file pickers
            { "folder.pick.header", "Choose a folder" },
            { "folder.pick.description", "Choose the folder for your saved replays" },
            { "folder.pick.message", "Choose the folder in the window that opened." },
            { "folder.files.header", "Choose files" },
            { "folder.another.title", "Choose another folder" },
            { "folder.another.insideHs", "The replays can't be kept inside Hearthstone's own folder." },

            // Importing
            { "import.dialog.title", "Import replays" },
            { "import.dialog.filter", "Replays (*.jsonl.gz, *.jsonl, *.gz, *.log)|*.jsonl.gz;*.jsonl;*.gz;*.log|All files (*.*)|*.*" },
            { "import.dialog.message", "Choose the replays in the window that opened." },
            { "import.paste.nothing", "There are no files on the clipboard." },
            { "import.paste.notReplays", "The files on the clipboard aren't replays." },
            { "import.running", "Importing {0} |4(file,files)..." },
            { "import.result.some", "Replays imported" },
            { "import.result.none", "Nothing imported" },
            { "import.section.imported", "{0} |4(game,games) imported:" },
            { "import.section.exists", "Already there:" },
            { "import.section.refused", "Not imported:" },
            { "import.more", "...and {0} more" },
            { "import.name", "{0}, {1}, {2}" },
            { "import.nameNoPlace", "{0}, {1}" },
            { "import.refused", "{0}: {1}" },
            { "import.noAnswer", "The importer gave no answer." },
            // The importer's codes (ImportResult.code); {0} is its detail
            { "import.reason.alreadyIn", "already in {0}" },
            { "import.reason.notReplay", "not a replay" },
            { "import.reason.notBattlegrounds", "not a Battlegrounds game with a player to watch" },
            { "import.reason.unreadable", "can't be read" },
            { "import.reason.empty", "holds no game" },
            { "import.reason.tooBig", "too big" },
            { "import.reason.notFound", "file not found" },

            // Watching a game
            { "library.cantStart", "A replay can't start now: be online and out of the queue." },
            { "library.tooLong", "The replay took too long to load." },
            { "library.failed", "The replay didn't load: {0}" },
            // The replay server's codes (library=error;code=...); {0} is its detail
            { "library.error.notFound", "The replay's recording wasn't found: {0}" },
            { "library.error.unreadable", "The replay's recording can't be read: {0}" },
            { "library.error.empty", "The replay's recording holds no game: {0}" },
            { "library.error.busy", "The replay server is busy: {0}" },

            // The settings popup
            { "options.title", "Replay Settings" },
            { "options.keepLabel", "Recent games kept" },
            { "options.kept", "{0} |4(game,games) (about {1} MB)" },
            { "options.tip.title", "Recent games kept" },
            { "options.tip.body", "How many of your latest games Recent keeps. Saved and imported games are never deleted." },
            { "options.noAskRemove", "Remove without asking" },
            { "options.noAskDelete", "Delete without asking" },
            { "options.openFolder", "Open Folder" },
            { "options.done", "Done" },
            { "options.delete", "Delete" },
            { "options.keepFewer.title", "Keep fewer games?" },
            { "options.keepFewer.body", "Your {0} oldest recent |4(game,games) will be deleted." },

            // The replay bar
            { "bar.speed", "{0}x" },
            { "bar.turnAt", "Turn {0}, {1}" },
            { "bar.disconnectedAt", "Disconnected at {0}" },
            { "bar.disconnectedBody", "Reconnected after {0}." },
            { "bar.tip.prevTurn", "Previous turn" },
            { "bar.tip.prevEvent", "Previous event" },
            { "bar.tip.pausePlay", "Pause / play" },
            { "bar.tip.nextEvent", "Next event" },
            { "bar.tip.nextTurn", "Next turn" },
            { "bar.tip.speed", "Speed" },
            { "bar.tip.showTimeline", "Show the timeline" },
            { "bar.tip.hideTimeline", "Hide the timeline" },
            { "bar.tip.bug", "Report a bug" },

            // The timeline's events: {0} the card acting, {1} its target
            { "event.hero", "Hero: {0}" },
            { "event.pick", "Picks {0}" },
            { "event.buy", "Buys {0}" },
            { "event.sell", "Sells {0}" },
            { "event.play", "Plays {0}" },
            { "event.playOn", "Plays {0} on {1}" },
            { "event.cast", "Casts {0}" },
            { "event.castOn", "Casts {0} on {1}" },
            { "event.upgrade", "Upgrades the tavern" },
            { "event.upgradeToTier", "Upgrades to Tavern Tier {0}" },
            { "event.refresh", "Refreshes the tavern" },
            { "event.freeze", "Freezes the tavern" },
            { "event.heroPower", "Hero Power: {0}" },
            { "event.heroPowerOn", "Hero Power: {0} on {1}" },
            { "event.move", "Moves {0}" },
            { "event.moveInShop", "Moves {0} in the tavern" },
            { "event.activate", "Activates {0}" },
            { "event.activateOn", "Activates {0} on {1}" },
            { "event.combat", "Combat" },
            { "event.combatVs", "Combat against {0}" },
            { "event.attacks", "{0} attacks {1}" },
            { "event.attacksAlone", "{0} attacks" },
            { "event.deaths", "Minions die" },
            { "event.trigger", "An effect triggers" },
            { "event.triggers", "{0} triggers" },
            { "event.endTurn", "Ends the turn" },
            { "event.action", "An action" },
            { "event.otherOn", "{0} on {1}" },
            { "event.backInTavern", "Back in the tavern" },
            { "event.reconnected", "Reconnected" },

            // The bug report (BugReport)
            { "bug.title", "Bug Report" },
            { "bug.open", "Open Folder" },
            { "bug.saving", "Saving the report..." },
            { "bug.saved", "The report was saved in:\n{0}" },
            { "bug.failed", "The report couldn't be saved: {0}" },
        };
    }
}
