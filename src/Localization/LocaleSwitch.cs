using System;
using System.Collections;

namespace HsPuzzleBridge.Localization
{
    // Switches the client's own language, so the screenshot tour shows each language as the
    // client draws it.
    internal static class LocaleSwitch
    {
        private static bool _readFailed;

        // The client's locale code, e.g. "enUS"; null when the client can't say.
        public static string Current
        {
            get
            {
                try
                {
                    return global::Localization.GetLocaleName();
                }
                catch (Exception e)
                {
                    // Every text lookup asks, so the failure is told once, not once a frame.
                    if (!_readFailed)
                    {
                        _readFailed = true;
                        Plugin.Log.LogWarning("Locale: can't read the client's locale: " + e.Message);
                    }
                    return null;
                }
            }
        }

        // A coroutine: switches the client to the code, waits a frame for the client to take it,
        // and tells done whether the client now reports that locale.
        public static IEnumerator To(string code, Action<bool> done = null)
        {
            var before = Current;
            if (before == code)
            {
                done?.Invoke(true);
                yield break;
            }
            if (!Locales.Known(code))
            {
                Plugin.Log.LogWarning("Locale: " + code + " is no client locale; staying in " + before);
                done?.Invoke(false);
                yield break;
            }
            try
            {
                global::Localization.SetLocale((Locale)Enum.Parse(typeof(Locale), code));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Locale: switching to " + code + " failed: " + e.Message);
                done?.Invoke(false);
                yield break;
            }
            yield return null;
            var took = Current == code;
            if (took)
            {
                Plugin.Log.LogInfo("Locale: client switched from " + before + " to " + code);
            }
            else
            {
                Plugin.Log.LogWarning("Locale: the client didn't take " + code + " (still " + Current + ")");
            }
            done?.Invoke(took);
        }
    }
}
