using System;
using HarmonyLib;
using UnityEngine;

namespace HsPuzzleBridge;

/// <summary>
/// Keeps the game from taking the mouse where the plugin's own panels are: the replay bar and the
/// row editor (ScreenRect), and the row parts that the editor's drag takes (Grabs). Neither panel
/// is a game object the client's raycast would stop at, so the client's mouse handling is skipped
/// for the frames the mouse is over them.
/// </summary>
internal static class PanelInputBlock
{
    /// <summary>The panel on screen, in screen pixels with y upward (as Input.mousePosition).
    /// The bar sets it each frame it is placed, the editor each frame it is drawn.</summary>
    public static Rect ScreenRect;

    /// <summary>Whether the page's drag would take a press at the mouse now.</summary>
    public static Func<bool> Grabs;

    private static bool _installed;

    /// <summary>Patches the client's mouse handling, the first time only: the bar and the editor
    /// call it each time they come up.</summary>
    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        // Applied on demand rather than with PatchAll: a player who never opens the bar or the
        // editor keeps the client's input untouched.
        var target = AccessTools.Method(typeof(UniversalInputManager), "UpdateMouse");
        if (target == null)
        {
            Plugin.Log.LogWarning("Panel input block: UniversalInputManager.UpdateMouse not found; clicks on the bar reach the game");
            return;
        }
        try
        {
            new Harmony("hspuzzlebridge.panelinputblock").Patch(target,
                prefix: new HarmonyMethod(typeof(PanelInputBlock), nameof(SkipWhenBlocked)));
            Plugin.Log.LogInfo("Panel input block installed");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Panel input block: " + e.Message);
        }
    }

    /// <summary>The mouse is over the row editor's panel.</summary>
    public static bool OverEditorPanel() => ReplaysEditor.Visible && ScreenRect.Contains(Input.mousePosition);

    // The rect is left as it was when the editor closes, so it counts only while one of its two
    // panels is up.
    private static bool SkipWhenBlocked()
    {
        bool overPanel = (ReplayBar.Showing || ReplaysEditor.Visible) && ScreenRect.Contains(Input.mousePosition);
        return !(overPanel || (Grabs != null && Grabs()));
    }
}
