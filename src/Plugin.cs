/*
 * Awake runs once, storing the instance and logger as statics that other classes read (coroutines
 * in PageSlideGuard and ReconnectPopup start on Instance), then binding every setting into static
 * ConfigEntry fields that the rest of the program reads directly. These fields are null until
 * Awake binds them, so Harmony patching comes last: patched methods such as the game-server join
 * find LocalServerHost and LocalServerPort already bound. Update then drives the per-frame parts
 * in a fixed order, OnGUI hands drawing to the row editor, and OnApplicationQuit closes the
 * recorder before stopping the replay server and its control channel.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HsPuzzleBridge;

/// <summary>
/// The plugin's start: binds the settings, makes the folders, applies the Harmony patches and
/// hands each frame to the parts that work per frame.
/// </summary>
[BepInPlugin(Guid, "HsPuzzleBridge", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the BepInEx plugin id and the Harmony owner id, so the patches PatchAll
    /// applies are grouped under it; PanelInputBlock patches under an id of its own.
    /// </summary>
    private const string Guid = "hspuzzlebridge";

    /// <summary>
    /// Set first in Awake; coroutines started on this object depend on it staying alive.
    /// </summary>
    public static Plugin Instance { get; private set; }
    public static ManualLogSource Log { get; private set; }

    /// <summary>
    /// Each entry below stays null until Awake binds it, and other classes read the entries
    /// directly, so none of them may be used before Awake has run.
    /// </summary>
    public static ConfigEntry<string> LocalServerHost;
    public static ConfigEntry<int> LocalServerPort;
    public static ConfigEntry<int> ControlPort;
    public static ConfigEntry<int> LocalGameHandle;
    public static ConfigEntry<bool> RecorderEnabled;
    public static ConfigEntry<bool> RecordLocalSessions;
    public static ConfigEntry<string> RecordingsDir;
    public static ConfigEntry<string> SavedDir;
    public static ConfigEntry<int> KeepGames;
    public static ConfigEntry<bool> NoAskRemove;
    public static ConfigEntry<bool> NoAskDelete;
    public static ConfigEntry<string> PythonExe;
    public static ConfigEntry<KeyCode> PanelToggleKey;
    public static ConfigEntry<KeyCode> EditorKey;
    public static ConfigEntry<KeyCode> UiDumpKey;
    public static ConfigEntry<float> ActionBoost;
    public static ConfigEntry<float> ActionBoostSeconds;
    public static ConfigEntry<bool> BarCompact;
    public static ConfigEntry<float> BarX;
    public static ConfigEntry<float> BarY;
    public static ConfigEntry<float> EditorX;
    public static ConfigEntry<float> EditorY;
    /// <summary>
    /// Stored as a single string and parsed by the editor; an empty value is the default here.
    /// </summary>
    public static ConfigEntry<string> RowLayout;
    public static ConfigEntry<string> SortSaved;
    public static ConfigEntry<string> SortImported;

    /// <summary>The plugin's own folder for its data: recordings, imports, the replay server.</summary>
    public static string DataDir => Path.Combine(Paths.PluginPath, "HsPuzzleBridge");
    /// <summary>
    /// Used by Recordings only when RecordingsDir is empty and no saved-games folder exists.
    /// </summary>
    public static string DefaultRecordings => Path.Combine(DataDir, "Recordings");
    /// <summary>Where imported games stay while there is no saved-games folder.</summary>
    public static string Logs => Path.Combine(DataDir, "Logs");
    /// <summary>The folder holding the replay server's package, its working folder.</summary>
    public static string Server => Path.Combine(DataDir, "server");

    /// <summary>Where new recordings go: the player's own folder when set, else the saved-games
    /// folder's Recent once there is one (the recordings have been moved there), else the
    /// default folder.</summary>
    public static string Recordings =>
        RecordingsDir.Value.Length > 0 ? RecordingsDir.Value
        : ReplayLibrary.HasSavedDir ? ReplayLibrary.RecentDir
        : DefaultRecordings;

    /// <summary>The interpreter that runs the replay server: the configured one, else the one
    /// bundled in the server folder (only that one is run isolated, with -I).</summary>
    public static string Python =>
        PythonExe.Value.Length > 0 ? PythonExe.Value : Path.Combine(Server, "python", "python.exe");

    /// <summary>
    /// Instance and Log come first because the lines after them, and anything they trigger, may log
    /// or start coroutines.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Log = Logger;

        LocalServerHost = Config.Bind("Replay", "LocalServerHost", "127.0.0.1",
            "Address of the local replay server (loopback).");
        LocalServerPort = Config.Bind("Replay", "LocalServerPort", 3724,
            "Port on which the local replay server plays a game to the client.");
        ControlPort = Config.Bind("Replay", "ControlPort", 3725,
            "UDP port on which the local replay server takes commands.");
        LocalGameHandle = Config.Bind("Replay", "LocalGameHandle", 1,
            "Game handle given to the client for a replayed game.");
        RecorderEnabled = Config.Bind("Recorder", "RecorderEnabled", true,
            "Record the packets of every game that is played.");
        RecordLocalSessions = Config.Bind("Recorder", "RecordLocalSessions", false,
            "Also record games watched from the local replay server.");
        RecordingsDir = Config.Bind("Recorder", "RecordingsDir", "",
            "Folder for new recordings; empty for the default folder.");
        SavedDir = Config.Bind("Replays", "SavedDir", "",
            "Folder for saved and imported games; empty when none has been chosen.");
        KeepGames = Config.Bind("Replays", "KeepGames", 20,
            "How many recent games are kept (5 to 50).");
        NoAskRemove = Config.Bind("Replays", "NoAskRemove", false,
            "Remove an imported game without asking first.");
        NoAskDelete = Config.Bind("Replays", "NoAskDelete", false,
            "Delete a game without asking first (only together with NoAskRemove).");
        PythonExe = Config.Bind("Replay", "PythonExe", "",
            "Python interpreter that runs the replay server; empty for the bundled one.");
        PanelToggleKey = Config.Bind("Keys", "PanelToggleKey", KeyCode.F9,
            "Shows or hides the replay bar; on the Replays page, previews the first game.");
        EditorKey = Config.Bind("Keys", "EditorKey", KeyCode.F10,
            "Opens the row layout editor on the Replays page.");
        UiDumpKey = Config.Bind("Keys", "UiDumpKey", KeyCode.F11,
            "With Ctrl, writes the scene's objects to a file (with Shift, only the plugin's); with Alt, reloads the settings.");
        ActionBoost = Config.Bind("Replay", "ActionBoost", 2f,
            "Speed-up of the player's own plays in a replay; 1 or less is off.");
        ActionBoostSeconds = Config.Bind("Replay", "ActionBoostSeconds", 3f,
            "How long the action boost lasts after a play starts, in seconds.");
        BarCompact = Config.Bind("Bar", "BarCompact", false,
            "Shows the replay bar without its timeline.");
        BarX = Config.Bind("Bar", "BarX", -1f,
            "Left edge of the replay bar in pixels; negative for centred.");
        BarY = Config.Bind("Bar", "BarY", -1f,
            "Top edge of the replay bar in pixels; negative for the default.");
        EditorX = Config.Bind("Editor", "EditorX", 20f,
            "Left edge of the row layout editor panel in pixels.");
        EditorY = Config.Bind("Editor", "EditorY", 20f,
            "Top edge of the row layout editor panel in pixels.");
        RowLayout = Config.Bind("Editor", "RowLayout", "",
            "The row layout as saved by the editor: Name=value pairs separated by ';'.");
        SortSaved = Config.Bind("Replays", "SortSaved", "Newest first",
            "Order of the Saved view.");
        SortImported = Config.Bind("Replays", "SortImported", "Newest first",
            "Order of the Imported view.");

        // CreateDirectory also creates missing parent folders and does nothing when the folder
        // already exists.
        Directory.CreateDirectory(DataDir);
        // Recordings is evaluated here, after RecordingsDir is bound; a folder chosen later in the
        // session is not created by this line.
        Directory.CreateDirectory(Recordings);

        // GetPatchedMethods counts only methods patched under this id, so the count logged below
        // leaves out the panel input block's patch.
        var harmony = new Harmony(Guid);
        harmony.PatchAll();
        Log.LogInfo($"Patched {harmony.GetPatchedMethods().Count()} methods");
    }

    /// <summary>
    /// The parts run in the order listed, so each sees what the earlier ones changed in this same
    /// frame; moving a call can delay its effect by a frame.
    /// </summary>
    private void Update()
    {
        FolderPicker.Update();
        LocalServer.Update();
        SpectatorJoin.Update();
        ReplayTelemetry.Update();
        ReplayControl.Update();
        ReplaySpeed.Update();
        RopeOnReplayClock.DriveRope();
        SeekDrain.Update();
        ReplayLibrary.Update();
        ReplayTimeline.Update();
        ReplaysUi.Update();
        ReplaysUi.UpdateImport();
        // A tour opens the page itself, so it is looked for whether or not the page is open.
        ReplaysUi.PollTour();
        ReplaysEditor.Update();
        ReplayBar.Update();
        UiDump.Update();
    }

    /// <summary>
    /// Unity may call OnGUI more than once per frame, once for each GUI event; the editor draws
    /// here, and that drawing sets PanelInputBlock.ScreenRect each frame.
    /// </summary>
    private void OnGUI()
    {
        ReplaysEditor.OnGUI();
    }

    /// <summary>
    /// Runs once as the application quits. The recorder is closed before the replay server is
    /// stopped, and the control channel is shut down last.
    /// </summary>
    private void OnApplicationQuit()
    {
        PacketRecorder.Close();
        ReplayServerProcess.Stop("the game is quitting");
        ReplayControl.Shutdown();
    }
}
