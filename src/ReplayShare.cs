using System;
using HsPuzzleBridge.Localization;

namespace HsPuzzleBridge
{
    // A row's share button: the game's recording goes on the clipboard as a file, the way
    // Explorer's Copy puts it there, so it can be pasted into a folder or a chat.
    internal static class ReplayShare
    {
        public static void Share(ReplayLibrary.View view, string id)
        {
            string path = ReplayLibrary.RecordingIn(ReplayLibrary.FolderOf(view), id);
            if (path == null)
            {
                Plugin.Log.LogWarning("Share: no recording of " + id + " in " + view.Name);
                return;
            }
            try
            {
                if (!FileClipboard.SetFiles(new[] { path }))
                {
                    // another program kept the clipboard open through every retry
                    Plugin.Log.LogWarning("Share: the clipboard didn't take " + path);
                    return;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Share: " + id + ": " + e.Message);
                return;
            }
            Plugin.Log.LogInfo("Share: " + path + " on the clipboard");
            try
            {
                UIStatus.Get()?.AddInfo(Strings.T("share.copied"));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("UIStatus: " + e.Message);
            }
        }
    }
}
