using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace HsPuzzleBridge;

/// <summary>
/// Keeps a page's list where the player left it: when the page comes up again and its list
/// stands somewhere else (the client's list moved while the page was down), the list is put back
/// at the place it was last seen while the page was up.
/// </summary>
internal static class PageSlideGuard
{
    // One scroll list a page, by the page's name: a page built again (the lobby was left and
    // entered) hands its new list, and the one guard follows that instead.
    private static readonly Dictionary<string, UIBScrollable> Watched = new Dictionary<string, UIBScrollable>();
    private static readonly HashSet<string> Guarded = new HashSet<string>();

    public static void Watch(UIBScrollable scroll, string pageName)
    {
        Watched[pageName] = scroll;
        if (Guarded.Add(pageName)) Plugin.Instance.StartCoroutine(Guard(pageName));
    }

    // Once a frame while the page's list exists; it ends with the list.
    private static IEnumerator Guard(string pageName)
    {
        UIBScrollable seen = null;
        bool wasUp = false;
        float leftAt = 0f;
        while (Watched.TryGetValue(pageName, out var scroll) && scroll != null)
        {
            bool up = scroll.gameObject.activeInHierarchy;
            if (scroll != seen)
            {
                // A new page starts at the top, as the client's own does.
                seen = scroll;
                wasUp = false;
                leftAt = scroll.ScrollValue;
            }
            else if (up && !wasUp && !Mathf.Approximately(scroll.ScrollValue, leftAt))
            {
                Plugin.Log.LogInfo($"{pageName}: the list came up at {scroll.ScrollValue:0.000}, put back at {leftAt:0.000}");
                scroll.SetScrollImmediate(leftAt);
            }
            if (up) leftAt = scroll.ScrollValue;
            wasUp = up;
            yield return null;
        }
        Watched.Remove(pageName);
        Guarded.Remove(pageName);
    }
}
