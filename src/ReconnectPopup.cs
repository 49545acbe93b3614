using System.Collections;
using UnityEngine;

namespace HsPuzzleBridge;

/// <summary>
/// The client's reconnect notice, shown for a fixed time where the recorded game reconnected:
/// when the server plays a reconnect and when a preview reaches a gap (ReplayTimeline).
/// </summary>
internal static class ReconnectPopup
{
    // Long enough to be read; a preview jumps past the reconnect at half of it.
    private const float Duration = 3f;

    // Starts far in the past, so that Progress reads 1 before the first showing.
    private static float _startedAt = float.NegativeInfinity;
    // Each showing has its own number, so that a notice still waiting in the dialog queue from an
    // earlier showing is withdrawn rather than shown late.
    private static int _showing;
    private static AlertPopup _popup;

    public static bool Playing { get; private set; }

    /// <summary>0 to 1 over the showing, on the real clock: the replay's speed doesn't stretch it.</summary>
    public static float Progress => Mathf.Clamp01((Time.unscaledTime - _startedAt) / Duration);

    public static void Play()
    {
        // A second reconnect while the notice is up starts its time over.
        _startedAt = Time.unscaledTime;
        if (Playing) return;
        Playing = true;
        int showing = ++_showing;
        DialogManager.Get()?.ShowPopup(new AlertPopup.PopupInfo
        {
            m_headerText = GameStrings.Get("GLOBAL_RECONNECT_RECONNECTING_HEADER"),
            m_text = GameStrings.Get("GLOBAL_RECONNECT_RECONNECTING"),
            m_responseDisplay = AlertPopup.ResponseDisplay.NONE,
        }, (DialogBase dialog, object _) =>
        {
            // The queue may bring it up after its time is over, or after a newer showing began.
            if (!Playing || showing != _showing) return false;
            _popup = dialog as AlertPopup;
            return true;
        });
        Plugin.Instance.StartCoroutine(HideLater(showing));
    }

    public static void Stop()
    {
        Playing = false;
        if (_popup != null) _popup.Hide();
        _popup = null;
    }

    private static IEnumerator HideLater(int showing)
    {
        while (Playing && showing == _showing && Time.unscaledTime - _startedAt < Duration) yield return null;
        if (Playing && showing == _showing) Stop();
    }
}
