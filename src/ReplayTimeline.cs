using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace HsPuzzleBridge {
  // The timeline of the replay on the clock the server runs it on: one entry per thing the game played,
  // with the second it played at, and, for most of them, the name of what it played. The bar under the
  // board is drawn from this.
  //
  // The same list is what the Replays page plays as a preview: the page asks for a library load first,
  // and the points once that load is ready.
  internal static class ReplayTimeline {
    const float RequestRetrySeconds = 1f; // how long before a page that did not come back is asked again
    const float PreviewLoadWaitSeconds = 30f; // how long a preview waits for the library load to answer
    const float PreviewPollSeconds = 0.3f; // how often a preview asks again while the library is loading
    const float NearGapMs = 4000f; // the clock is polled fast from this far before a reconnect
    const float AfterMoveSeconds = 2.5f; // after a jump the bar asks the server for the clock again for this long
    const float FastPollSeconds = 0.25f; // how often the replay clock is read near a reconnect

    public static Point[] Points { get; private set; }
    public static int Version { get; private set; } // tells the bar its points have changed
    public static readonly List<Vector2> Combats = new List<Vector2>(); // combat spans, ms bounds
    public static readonly List<Vector2> Gaps = new List<Vector2>(); // reconnect spans, ms bounds
    static float _lastRequest = -10f;
    static int _received;
    public static float EndMs { get; private set; } // where the replay ends

    static readonly Dictionary<string, string> Names = new Dictionary<string, string>();

    // A replay is being played in the game, or a preview is running on the Replays page.
    public static bool Active { get { return ReplaySpeed.InLocalGame || Previewing; } }
    // Every page of points has arrived.
    public static bool Ready { get { return Active && Points != null && _received >= Points.Length && Points.Length > 0; } }
    // on a preview this is the preview's own speed
    public static float Speed { get { return Previewing ? _previewSpeed : ReplaySpeed.Speed; } }
    public static float ResumeSpeed { get { return Mathf.Max(1f, _resumeSpeed); } }
    public static bool CombatPlaying { get { return !Previewing && ReplayControl.CombatPlaying; } }
    // The clock on this machine: while the server plays a reconnect, its own clock is followed; a combat
    // being played holds the clock at the combat's end. A preview's clock is the preview's own.
    public static float NowMs {
      get {
        if (Previewing) return _previewMs;
        if (ReplayControl.Reconnecting) return ReplayControl.ShownMs;
        // Between server reports the clock runs on from the last shown time at the replay speed:
        // shown 10000 ms, 0.5 s later at speed 2, gives 11000 ms.
        var ms = ReplayControl.ShownMs + (Time.unscaledTime - ReplayControl.ShownAt) * 1000f * ReplaySpeed.Speed;
        if (ReplayControl.CombatPlaying) {
          // While a combat plays, the clock may not pass the end of the combat that holds the last
          // shown time, so the bar does not run ahead of the board.
          foreach (var c in Combats) if (ReplayControl.ShownMs >= c.x && ReplayControl.ShownMs <= c.y) return Mathf.Min(ms, c.y);
        }
        // An EndMs of 0 means the end is not known yet, so the clock is left uncapped.
        return Mathf.Min(ms, EndMs > 0 ? EndMs : ms);
      }
    }

    // The point the replay is on: the server's step, or on a preview the last point at or before its clock.
    public static int CurrentIndex {
      get {
        if (Points == null) return -1;
        // The server's step counts from 1, so step 3 is index 2. Step 0 gives -1, which means no
        // point yet, and a step past the end is clamped to the last point.
        if (!Previewing) return Math.Min(Points.Length - 1, ReplayControl.Step - 1);
        return LastAtOrBefore(_previewMs);
      }
    }

    static float _lastMoveAt = -100f;
    static float _previewSpeed = 1f;

    // The last point the clock is at or past, by binary search: the timeline is in clock order.
    public static int LastAtOrBefore(float ms) {
      int lo = 0, hi = Points.Length - 1, found = -1;
      while (lo <= hi) {
        int mid = (lo + hi) / 2;
        // The 1 ms slack lets a clock set exactly to a point's float time count as being on it.
        // Slots that have not arrived yet (null) are treated as later than the clock.
        if (Points[mid] != null && Points[mid].Ms <= ms + 1f) { found = mid; lo = mid + 1; } else hi = mid - 1;
      }
      return found;
    }

    // The reconnect, or the combat, the clock is inside of.
    public static Vector2? GapAt(float ms) {
      foreach (var g in Gaps) if (ms >= g.x && ms < g.y) return g;
      return null;
    }
    public static Vector2? CombatAt(float ms) {
      foreach (var c in Combats) if (ms >= c.x && ms < c.y) return c;
      return null;
    }

    // The turn the clock is in, from the turn each point carries.
    public static int TurnAt(float ms) {
      int i = LastAtOrBefore(ms);
      // A clock before the first point still reports the first point's turn. An empty timeline
      // reports turn 0.
      return Points.Length == 0 ? 0 : (i < 0 ? Points[0].Turn : Points[i].Turn);
    }

    // The buttons: a preview moves its own clock, otherwise the server is told.
    public static void PreviousEvent() { if (Previewing) { PreviewBack(); return; } Moved(0); ReplayControl.SendSilent("step -1"); }
    public static void NextEvent() { if (Previewing) { PreviewSeekPoint(LastAtOrBefore(_previewMs) + 1); return; } Moved(1); ReplayControl.SendSilent("step 1"); }
    public static void SeekPoint(int index) { if (Previewing) { PreviewSeekPoint(index); return; } Moved(0); ReplayControl.SendSilent("seek " + index); }
    public static void SeekTime(float ms, int direction) { if (Previewing) { PreviewSeekTime(ms, direction); return; } Moved(0); ReplayControl.SendSilent("time " + Mathf.RoundToInt(ms).ToString(CultureInfo.InvariantCulture) + " " + direction); }
    public static void NextTurn() {
      if (Points == null || Points.Length == 0) return;
      var turn = TurnAt(NowMs);
      // The scan starts at the current point, so the first point with a higher turn is the next
      // turn's start. If there is none, the seek goes to the last point.
      for (int i = Math.Max(0, LastAtOrBefore(NowMs)); i < Points.Length; i++) {
        if (Points[i] != null && Points[i].Turn > turn) { SeekPoint(i); return; }
      }
      SeekPoint(Points.Length - 1);
    }
    public static void PreviousTurn() {
      if (Points == null || Points.Length == 0) return;
      int turn = TurnAt(NowMs);
      int first = FirstOfTurn(turn);
      // Pressing this within TurnRestartMs of the turn's start goes to the turn before. For
      // example, a turn starting at 60000 ms with the clock at 60800 ms gives the previous turn.
      if (first < 0 || NowMs - Points[first].Ms < TurnRestartMs) first = FirstOfTurn(turn - 1); // or the turn before this one
      // If neither turn can be found, the seek falls back to the first point.
      if (first < 0) first = 0;
      SeekPoint(first);
    }
    // the first point the game played on `turn`, if that is what the timeline has it as
    static int FirstOfTurn(int turn) {
      for (int i = 0; i < Points.Length; i++) {
        if (Points[i] == null || Points[i].Turn < turn) continue;
        // The first point at or past `turn` decides. If that point has a higher turn, `turn` has
        // no points and -1 is returned.
        return Points[i].Turn == turn ? i : -1;
      }
      return -1;
    }

    // this close to a turn's start, going back goes to the turn before
    const float TurnRestartMs = 1500f;
    /// <summary>
    /// The current speed is kept before pausing, so the next toggle resumes at it. The resume speed
    /// is never below 1.
    /// </summary>
    public static void TogglePause() { var s = Speed; if (s > 0) _resumeSpeed = s; SetSpeed(s > 0 ? 0 : Mathf.Max(1f, _resumeSpeed)); }
    // the speed goes round 1 to 4, and back to 1 after 4
    public static void CycleSpeed() { var s = Speed; if (s <= 0) { _resumeSpeed = ResumeSpeed >= 4 ? 1f : ResumeSpeed + 1f; return; } SetSpeed(s >= 4 ? 1f : s + 1f); }
    static void SetSpeed(float speed) {
      if (Previewing) { _previewSpeed = speed; return; }
      ReplayControl.SendSilent("speed " + Mathf.RoundToInt(speed).ToString(CultureInfo.InvariantCulture));
    }

    // reply is key=value; fields (points, total, end, gaps, combats), then one row per point:
    // index|ms|turn|kind|verb|card|target|arg[|back]
    public static void OnPointsPage(string reply) {
      try {
        var fields = Fields(reply, out var rest);
        int start = Int(fields, "points"), total = Int(fields, "total");
        if (total <= 0) return;
        // A different total means another replay. The array starts over, and any rows already held
        // are dropped.
        if (Points == null || Points.Length != total) { Points = new Point[total]; _received = 0; }
        // Each of these fields replaces its value only when the page carries it. A page without
        // them keeps the earlier end, gaps and combats.
        if (fields.TryGetValue("end", out var e)) EndMs = float.Parse(e, CultureInfo.InvariantCulture);

        if (fields.TryGetValue("gaps", out var g)) {
          Gaps.Clear();
          foreach (var f in g.Split(',')) {
            var ab = f.Split('-');
            if (ab.Length == 2) Gaps.Add(new Vector2(float.Parse(ab[0], CultureInfo.InvariantCulture), float.Parse(ab[1], CultureInfo.InvariantCulture)));
          }
        }
        if (fields.TryGetValue("combats", out var c)) {
          Combats.Clear();
          foreach (var f in c.Split(',')) {
            var ab = f.Split('-');
            if (ab.Length == 2) Combats.Add(new Vector2(float.Parse(ab[0], CultureInfo.InvariantCulture), float.Parse(ab[1], CultureInfo.InvariantCulture)));
          }
        }

        int next = start;
        foreach (var row in rest.Split('\n')) {
          var f = row.Split('|');
          if (f.Length < 8) continue;
          int i = int.Parse(f[0], CultureInfo.InvariantCulture);
          if (i < 0 || i >= total) continue;
          // Only slots filled for the first time are counted, so a page received twice does not
          // push _received past the real count.
          if (Points[i] == null) _received++;
          Points[i] = new Point {
            Index = i, Ms = float.Parse(f[1], CultureInfo.InvariantCulture), Turn = int.Parse(f[2], CultureInfo.InvariantCulture),
            Kind = f[3], Verb = f[4], Card = f[5], Target = f[6], Arg = f[7]
          };
          // Without a ninth field, going back to this point lands on its own time.
          Points[i].Back = f.Length > 8 ? float.Parse(f[8], CultureInfo.InvariantCulture) : Points[i].Ms;
          next = i + 1;
        }
        Version++;
        // The next page is asked for from just after the last row received. Any holes left behind
        // are found later by Update.
        if (_received < total && next < total) Request(next);
        else if (_received >= total) {
          Plugin.Log.LogInfo("Replay timeline: " + total + " events, " + Combats.Count + " combats, " + Gaps.Count + " reconnects, " + (EndMs / 60000f).ToString("0.0") + " min");
          // A preview that has not moved yet starts at the first point rather than at 0.
          if (Previewing && _previewMs <= 0f) _previewMs = Points[0].Ms;
        }
      } catch (Exception e) {
        // A bad page is dropped whole. Update asks again once RequestRetrySeconds have passed
        // since the last request.
        Plugin.Log.LogWarning("Replay timeline: bad points page: " + e.Message);
      }
    }

    static void Request(int start) {
      _lastRequest = Time.unscaledTime;
      ReplayControl.SendSilent("points " + start);
    }

    static void Clear() { Points = null; _received = 0; EndMs = 0; Combats.Clear(); Gaps.Clear(); Version++; }

    public static void Update() {
      // The key does nothing while a replay is being played in the game.
      if (ReplaysUi.PageShown && !ReplaySpeed.InLocalGame && Input.GetKeyDown(Plugin.PanelToggleKey.Value))
        TogglePreview(ReplayLibrary.Entries.Count > 0 ? ReplayLibrary.Entries[0].Id : null); // on the page and not playing: preview the first entry
      UpdatePreview();
      if (!Active) {
        // Leaving a replay or a preview drops the timeline, so the next one starts empty.
        if (Points != null) Clear();
        if (ReconnectPopup.Playing) ReconnectPopup.Stop();
        return;
      }
      WatchReconnects();
      int total = Previewing ? Points?.Length ?? 0 : ReplayControl.Total;
      // This throttles requests to one per RequestRetrySeconds, which also covers pages that never
      // came back.
      if (Time.unscaledTime - _lastRequest < RequestRetrySeconds) return;
      if (Previewing && !_previewLoaded) return; // the library load comes first: asking before it would be asking for nothing
      // No points yet, or a total that no longer matches the server's, restarts the fetch from
      // point 0.
      if (Points == null || (total > 0 && Points.Length != total)) { Request(0); return; }
      // This asks again from the first slot that is still empty.
      if (_received < Points.Length) Request(Array.FindIndex(Points, p => p == null));
    }

    static float _nextFastPoll;
    static bool _wasReconnecting;

    static void Moved(int walk = 0) { _lastMoveAt = Time.unscaledTime; ReplaySpeed.NoteMove(walk); }

    // Plays the reconnect popup when the server starts a reconnect, and near a reconnect or after a jump
    // asks the server for its clock several times a second.
    static void WatchReconnects() {
      if (Previewing) return;
      bool reconnecting = ReplayControl.Reconnecting;
      // The popup plays only on the change into a reconnect, not on every frame of it.
      if (reconnecting && !_wasReconnecting) {
        Plugin.Log.LogInfo("Replay: the server plays a reconnect at " + Clock(ReplayControl.ShownMs));
        ReconnectPopup.Play();
      }
      _wasReconnecting = reconnecting;

      if (Gaps.Count == 0) return;
      float now = Time.unscaledTime; float ms = NowMs;
      // Jumps are also polled fast for AfterMoveSeconds, so the bar catches up with where the
      // server landed.
      bool near = reconnecting || (now - _lastMoveAt < AfterMoveSeconds);
      // The fast window runs from NearGapMs before a reconnect starts to its end: for a gap at
      // 90000 to 95000 ms, that is 86000 to 95000 ms.
      foreach (var g in Gaps) if (ms >= g.x - NearGapMs && ms <= g.y) near = true;
      if (!near || now < _nextFastPoll) return;
      // Polls are at most one per FastPollSeconds.
      _nextFastPoll = now + FastPollSeconds;
      ReplayControl.SendSilent("status");
    }

    // Drops the cached names and texts so they are looked up again.
    internal static void Relabel() {
      Names.Clear();
      if (Points != null) foreach (var p in Points) if (p != null) p.Text = null;
    }

    public static string Name(string cardId) {
      if (string.IsNullOrEmpty(cardId)) return "";
      if (Names.TryGetValue(cardId, out var n)) return n;
      try {
        n = DefLoader.Get()?.GetEntityDef(cardId)?.GetName();
      } catch (Exception e) {
        Plugin.Log.LogWarning("Replay timeline: no name for " + cardId + ": " + e.Message);
      }
      // The fallback is cached too, so a card without a name is not looked up again every frame.
      if (string.IsNullOrEmpty(n)) n = cardId; // a card id is better than silence
      Names[cardId] = n;
      return n;
    }

    public static string Describe(Point p) {
      if (p.Text != null) return p.Text;
      string actor = Name(p.Card), target = Name(p.Target);
      bool hasT = target.Length > 0;
      switch (p.Verb) {
        case "hero":      p.Text = Localization.Strings.F("event.hero", actor); break;
        case "pick":      p.Text = Localization.Strings.F("event.pick", actor); break;
        case "buy":       p.Text = Localization.Strings.F("event.buy", actor); break;
        case "sell":      p.Text = Localization.Strings.F("event.sell", actor); break;
        case "play":      p.Text = hasT ? Localization.Strings.F("event.playOn", actor, target) : Localization.Strings.F("event.play", actor); break;
        case "cast":      p.Text = hasT ? Localization.Strings.F("event.castOn", actor, target) : Localization.Strings.F("event.cast", actor); break;
        case "upgrade":   p.Text = p.Arg.Length > 0 ? Localization.Strings.F("event.upgradeToTier", p.Arg) : Localization.Strings.T("event.upgrade"); break;
        case "refresh":   p.Text = Localization.Strings.T("event.refresh"); break;
        case "freeze":    p.Text = Localization.Strings.T("event.freeze"); break;
        case "hero power":p.Text = hasT ? Localization.Strings.F("event.heroPowerOn", actor, target) : Localization.Strings.F("event.heroPower", actor); break;
        case "move":      p.Text = Localization.Strings.F("event.move", actor); break;
        case "move in shop": p.Text = Localization.Strings.F("event.moveInShop", actor); break;
        case "activate":  p.Text = hasT ? Localization.Strings.F("event.activateOn", actor, target) : Localization.Strings.F("event.activate", actor); break;
        case "combat":    p.Text = actor.Length > 0 ? Localization.Strings.F("event.combatVs", actor) : Localization.Strings.T("event.combat"); break;
        case "attack":    p.Text = hasT ? Localization.Strings.F("event.attacks", actor, target) : Localization.Strings.F("event.attacksAlone", actor); break;
        case "deaths":    p.Text = Localization.Strings.T("event.deaths"); break;
        case "trigger":   p.Text = actor.Length > 0 ? Localization.Strings.F("event.triggers", actor) : Localization.Strings.T("event.trigger"); break;
        case "end turn":  p.Text = Localization.Strings.T("event.endTurn"); break;
        default:          p.Text = actor.Length == 0 ? Localization.Strings.T("event.action") : (hasT ? Localization.Strings.F("event.otherOn", actor, target) : actor); break;
      }
      // These kinds override whatever the verb produced.
      if (p.Kind == "ce") p.Text = Localization.Strings.T("event.backInTavern");
      if (p.Kind == "rc") p.Text = Localization.Strings.T("event.reconnected");
      return p.Text;
    }

    public static string Clock(float ms) {
      // Negative times show as 0:00. For example, 125500 ms shows as 2:05.
      int s = Mathf.Max(0, Mathf.FloorToInt(ms / 1000f));
      return (s / 60) + ":" + (s % 60).ToString("00");
    }

    // ---- The Replays page's own preview: it runs on its own clock and speed, with the library entry loaded
    // by the server first.
    public static bool Previewing { get; private set; }
    public static string PreviewId { get { return _previewId; } }

    // Starts a preview of the given library entry; a second press stops it.
    public static void TogglePreview(string id) {
      if (Previewing) { StopPreview("preview closed"); return; }
      if (id == null) return;
      Previewing = true; _previewId = id;
      // Everything from an earlier preview is reset, and the previous timeline is cleared, before
      // the new entry loads.
      _previewLoaded = false; _previewMs = 0; _previewSpeed = 1f; _previewStartedAt = Time.unscaledTime; _nextPreviewPoll = 0;
      _previewBackAnchor = -1; _previewGap = null;
      Clear();
      // The preview needs the replay server running to load the library entry.
      ReplayServerProcess.EnsureRunning();
      Plugin.Log.LogInfo("Replay bar preview: " + id);
    }

    // The one thing every way out of a preview comes through
    public static void StopPreview(string why) {
      if (!Previewing) return;
      Previewing = false; _previewId = null;
      Clear();
      // The server is stopped only when no watch is loading or using it.
      if (!LocalServer.WatchRequestedOrOn && ReplayLibrary.WatchingId == null) ReplayServerProcess.Stop(why);
      Plugin.Log.LogInfo("Replay bar preview off (" + why + ")");
    }

    // The answer to a library load: a preview does not ask for points before its entry is ready.
    public static void OnLibraryStatus(string reply) {
      // Once the entry is loaded, later load answers are ignored.
      if (!Previewing || _previewLoaded) return;
      var fields = Fields(reply, out var rest);
      fields.TryGetValue("library", out var state);
      fields.TryGetValue("id", out var id);
      if (id != _previewId) return; // an answer about another entry
      // The first page of points is asked for at once, without waiting for Update's retry timer.
      if (state == "ready") { _previewLoaded = true; Request(0); }
      else if (state == "error") StopPreview("the game failed to load");
    }

    // Advances the preview's clock. At a reconnect the clock stops while the popup plays, and is taken to the
    // reconnect's end once the popup is half way through.
    static void UpdatePreview() {
      if (!Previewing) return;
      if (!ReplaysUi.PageShown || LocalServer.Active) { StopPreview("left the Replays page"); return; }
      var now = Time.unscaledTime;
      if (!_previewLoaded) {
        // If the library load never answers, the preview gives up after PreviewLoadWaitSeconds.
        if (now - _previewStartedAt > PreviewLoadWaitSeconds) { StopPreview("the game took too long to load"); return; }
        if (now < _nextPreviewPoll) return;
        _nextPreviewPoll = now + PreviewPollSeconds;
        // The load is sent again every PreviewPollSeconds until an answer about this entry
        // arrives.
        ReplayControl.SendSilent("load " + _previewId);
        return;
      }
      if (!Ready) return;
      if (_previewGap != null) {
        // At the popup's midpoint the clock jumps past the reconnect, and only once, since it is
        // then at the gap's end.
        if (ReconnectPopup.Progress >= 0.5f && _previewMs < _previewGap.Value.y) {
          _previewMs = _previewGap.Value.y;
          Plugin.Log.LogInfo("Replay bar preview: jumped to the reconnect at " + Clock(_previewMs));
        }
        // The preview stays frozen until the popup has finished.
        if (!ReconnectPopup.Playing) _previewGap = null;
        return;
      }
      float before = _previewMs;
      // The clock advances by real time times the preview speed, and stops at the end.
      _previewMs = Mathf.Min(EndMs, _previewMs + Time.unscaledDeltaTime * 1000f * _previewSpeed);
      foreach (var g in Gaps) {
        // Only a frame that crosses the stop mark triggers the popup. A clock placed past the mark
        // by a seek does not trigger it again.
        if (before < g.x + ReconnectAfterMs && _previewMs >= g.x + ReconnectAfterMs) {
          _previewMs = g.x + ReconnectAfterMs; _previewGap = g;
          Plugin.Log.LogInfo("Replay bar preview: reached the drop at " + Clock(g.x) + ", reconnect lands at " + Clock(g.y));
          ReconnectPopup.Play();
          return;
        }
      }
    }
    const float ReconnectAfterMs = 300f; // how far into a reconnect span the preview stops for the popup

    // Buttons local to the preview: a step lands exactly on a point's time.
    static void PreviewSeekPoint(int index) { if (!Ready) return; _previewBackAnchor = -1; index = Mathf.Clamp(index, 0, Points.Length - 1); _previewMs = Points[index].Ms; }
    // Going back lands on a point's back time; a second press while the clock is still there goes one point further back
    static void PreviewBack() {
      if (!Ready) return;
      int anchor = _previewBackAnchor;
      // If the clock has not moved since the last press, this goes to the point before the anchor.
      // Otherwise it goes to the point the clock is on.
      int last = anchor >= 0 && _previewMs <= Points[anchor].Ms + 1 ? anchor - 1 : LastAtOrBefore(_previewMs);
      last = Mathf.Clamp(last, 0, Points.Length - 1);
      _previewMs = Points[last].Back;
      _previewBackAnchor = last; // back again, for the next one back
    }
    static void PreviewSeekTime(float ms, int direction) {
      if (!Ready) return; _previewBackAnchor = -1;
      // A seek is kept between the first point and the end.
      ms = Mathf.Clamp(ms, Points[0].Ms, EndMs);
      // inside a reconnect goes to its end; inside a combat goes to its edge in the direction of travel
      foreach (var g in Gaps) if (ms > g.x && ms < g.y) { _previewMs = g.y; return; }
      foreach (var c in Combats) if (ms >= c.x && ms < c.y) { ms = direction > 0 ? c.y : c.x; break; }
      _previewMs = ms;
    }

    // key=value;... and the rest after the last pair
    internal static Dictionary<string, string> Fields(string reply, out string rest) {
      var d = new Dictionary<string, string>();
      rest = reply;
      while (true) {
        int semi = rest.IndexOf(';'), eq = rest.IndexOf('=');
        // Parsing stops at the first part with no '=' before its ';'. That part and everything
        // after it is the rest.
        if (semi < 0 || eq < 0 || eq > semi) break;
        d[rest.Substring(0, eq)] = rest.Substring(eq + 1, semi - eq - 1);
        rest = rest.Substring(semi + 1);
      }
      return d;
    }

    /// <summary>
    /// A missing or unreadable value counts as 0.
    /// </summary>
    static int Int(Dictionary<string, string> d, string key) => d.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;

    static float _resumeSpeed = 1f;
    internal sealed class Point { public int Index; public int Turn; public float Ms; public float Back; public string Kind; public string Verb; public string Card; public string Target; public string Arg; public string Text; }
    static bool _previewLoaded;
    static float _previewMs;
    static float _previewStartedAt;
    static float _nextPreviewPoll;
    static Vector2? _previewGap; // the reconnect the preview is stopped at
    static int _previewBackAnchor = -1; // where PreviousEvent last went back to, while the clock still shows it
    static string _previewId;
  }
}
