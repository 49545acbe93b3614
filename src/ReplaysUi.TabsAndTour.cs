/*
 * Builds three clickable tabs over the Replays page's frame, colours them by the current view and
 * the hover state, redraws every page string after a language switch, and runs a screenshot tour.
 * CreateTabs fills the shared _tabHits and _tabTexts arrays that ColourTabs, SyncTabLayers and
 * Relabel then read. PollTour checks once a second for a trigger file in TourDir and starts Tour.
 * Tour drives TourSteps through Run, which steps nested enumerators and survives a failing step.
 * For each requested locale, UseLanguage switches and relabels, and PageShots or BarShots write
 * named shots into one timestamped folder before the client's own locale is restored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using BepInEx.Logging;

using HarmonyLib;
using Hearthstone;
using Hearthstone.UI;
using HsPuzzleBridge.Localization;
using UnityEngine;

namespace HsPuzzleBridge
{
  // The Replays page's tabs, its relabelling on a language switch, and the screenshot tour.
  internal static partial class ReplaysUi
  {
    // The tabs are built over the page's own Bacon_StatsFrame plate: one hit zone per view, the middle one labelled
    // by the page's title and the other two by copies of it. Built once a page, when _title has been found.
    private static bool CreateTabs()
    {
      // Returns true when the tabs already exist, and false while _title is still unknown so that
      // a caller can try again on a later frame.
      if (_tabsBuilt || _title == null)
      {
        return _tabsBuilt;
      }
      // The plate is looked for as a sibling of the title named Frame, and it counts only if its
      // material's main texture has the expected name.
      var frame = _title.transform.parent != null ? _title.transform.parent.Find("Frame") : null;
      var mesh = frame != null ? frame.GetComponent<MeshRenderer>() : null;
      var source = mesh != null && mesh.sharedMaterial != null ? mesh.sharedMaterial.mainTexture : null;
      if (source == null || source.name != "Bacon_StatsFrame")
      {
        // On any mismatch nothing is built, and the warning says the page falls back to arrows.
        Plugin.Log.LogWarning("Replays tabs: no page frame as expected (texture " + source?.name + "); arrows instead");
        return false;
      }
      // The active colour is taken from the title before any recolouring, so ColourTabs can always
      // return to it.
      _tabFrame = frame;
      _tabActive = _title.TextColor;
      _titleHome = _title.transform.localPosition; // the middle tab's label, kept where it sits now
      _titleScale = _title.transform.localScale;
      // The panel shares the frame's layer and material, so it draws with the plate's own texture.
      var panel = new GameObject("ReplayTabs")
      {
        layer = frame.gameObject.layer,
      };
      _tabPanel = panel.transform;
      _tabPanel.SetParent(frame, false);
      panel.AddComponent<MeshFilter>();
      var renderer = panel.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = mesh.sharedMaterial;
      for (var tab = 0; tab < 3; tab++)
      {
        // A fresh copy per pass is needed because the lambdas below capture it, while the for
        // loop's own variable is shared and would read 3 by the time any event fires.
        var view = tab;
        var hit = new GameObject("ReplayTab" + TabNames[tab])
        {
          layer = _title.gameObject.layer,
        };
        hit.transform.SetParent(frame, false);
        hit.AddComponent<BoxCollider>();
        var peg = hit.AddComponent<PegUIElement>();
        // Releasing a tab switches the library to that tab's view, and rollover and rollout only
        // flip its hover flag before recolouring all three.
        peg.AddEventListener(UIEventType.RELEASE, e => ReplayLibrary.Show(ReplayLibrary.Views[view]));
        peg.AddEventListener(UIEventType.ROLLOVER, e =>
        {
          _tabHover[view] = true;
          ColourTabs();
        });
        peg.AddEventListener(UIEventType.ROLLOUT, e =>
        {
          _tabHover[view] = false;
          ColourTabs();
        });
        _tabHits[tab] = hit.transform;
        // Tab 1 reuses the page title itself, and tabs 0 and 2 get copies that carry their own
        // translated text.
        _tabTexts[tab] = tab == 1 ? _title : CopyTitle("ReplayTabText" + TabNames[tab], Strings.T(TabKeys[tab]));
      }
      // Lookup is turned off here just as on the copies, before the title's text is replaced with
      // MiddleTabName.
      _title.GameStringLookup = false;
      _title.Text = MiddleTabName;
      Fit.Label(_title, shrinkOnly: false);
      _tabsBuilt = true;
      // Placing runs only after the flag is set and all three hits and texts exist.
      PlaceTabs(Layout.Current);
      Plugin.Log.LogInfo(string.Format("Replays tabs built over the frame's plate ({0}x{1})", source.width, source.height));
      return true;
    }

    private static UberText CopyTitle(string name, string text)
    {
      // With worldPositionStays false, the clone keeps the title's local position, rotation and
      // scale under the same parent.
      var go = UnityEngine.Object.Instantiate(_title.gameObject, _title.transform.parent, false);
      go.name = name;
      foreach (Transform child in go.transform)
      {
        // Children whose names start with UberText_RenderObject are dropped from the clone.
        // Destroy takes effect at the end of the frame, so removing them inside this loop does not
        // disturb the iteration.
        if (child.name.StartsWith("UberText_RenderObject"))
        {
          UnityEngine.Object.Destroy(child.gameObject);
        }
      }
      var copy = go.GetComponent<UberText>();
      copy.GameStringLookup = false;
      copy.Text = text;
      Fit.Label(copy, shrinkOnly: false);
      return copy;
    }

    // clips a polygon to where keep is not negative, interpolating position and texture coordinate on each crossed edge
    private static List<TabVert> ClipTab(List<TabVert> poly, Func<Vector2, float> keep)
    {
      // Each edge from current to next adds current if it is kept, plus the crossing point when
      // the two ends lie strictly on opposite sides. A vertex exactly on the line is therefore
      // added once, and an empty polygon gives an empty list.
      var kept = new List<TabVert>();
      for (var i = 0; i < poly.Count; i++)
      {
        var current = poly[i];
        var next = poly[(i + 1) % poly.Count];
        var a = keep(current.At);
        var b = keep(next.At);
        if (a >= 0f)
        {
          kept.Add(current);
        }
        if (a * b < 0f)
        {
          // t is where the keep value reaches zero along the edge. For example, a = 2 and b = -1
          // give t = 2 / 3, two thirds of the way toward next.
          var t = a / (a - b);
          kept.Add(new TabVert(Vector2.Lerp(current.At, next.At, t), Vector2.Lerp(current.Tex, next.Tex, t)));
        }
      }
      return kept;
    }

    // keeps the tabs' panel on the frame's layer and their hit zones on the title's
    private static void SyncTabLayers()
    {
      // Nothing is touched before the tabs exist or after their objects are gone.
      if (!_tabsBuilt || _tabPanel == null || _tabFrame == null)
      {
        return;
      }
      var layer = _tabFrame.gameObject.layer;
      // Each layer is written only when it differs, so calling this every frame costs only the
      // comparisons.
      if (_tabPanel.gameObject.layer != layer)
      {
        _tabPanel.gameObject.layer = layer;
      }
      foreach (var hit in _tabHits)
      {
        if (hit != null && hit.gameObject.layer != _title.gameObject.layer)
        {
          hit.gameObject.layer = _title.gameObject.layer;
        }
      }
    }

    private static void ColourTabs()
    {
      if (!_tabsBuilt)
      {
        return;
      }
      // A layout's TabIdleColor wins; otherwise idle is the active colour blended 0.6 of
      // the way toward a fixed brown.
      var idle = ParseColor(ReplaysUi.Layout.Current.TabIdleColor,
        Color.Lerp(_tabActive, new Color(0.62f, 0.52f, 0.4f), 0.6f));
      for (var tab = 0; tab < 3; tab++)
      {
        if (_tabTexts[tab] == null)
        {
          continue;
        }
        // A tab is lit when it is the current view or the pointer is over it. With the Saved view
        // shown and the pointer on another tab, both of those tabs take _tabActive.
        var lit = ReplayLibrary.Current == ReplayLibrary.Views[tab] || _tabHover[tab];
        _tabTexts[tab].TextColor = lit ? _tabActive : idle;
      }
    }

    // where the tour's trigger, tour.txt, is looked for and where its shots are written
    internal static string TourDir => Path.Combine(Plugin.DataDir, "Shots");

    /// <summary>
    /// Each part is guarded for null, so it can run before the page or its tabs have been built.
    /// </summary>
    internal static void Relabel()
    {
      // every string this page draws, redrawn in the current language
      try
      {
        var lobby = _replaysButton != null ? _replaysButton.GetComponentInChildren<UIBButton>(true) : null;
        if (lobby != null)
        {
          lobby.SetText(Strings.T("lobby.replays"));
          // The lobby button only shrinks to fit, while the page's own labels may also grow.
          Fit.Label(lobby.m_ButtonText, shrinkOnly: true);
        }
        if (_tabsBuilt)
        {
          for (var tab = 0; tab < _tabTexts.Length; tab++)
          {
            if (_tabTexts[tab] != null)
            {
              _tabTexts[tab].Text = Strings.T(TabKeys[tab]);
              Fit.Now(_tabTexts[tab]);
            }
          }
        }
        if (_emptyText != null)
        {
          _emptyText.Text.Text = Strings.T("page.empty.saved");
          Fit.Now(_emptyText.Text);
        }
        if (_importedEmptyText != null)
        {
          _importedEmptyText.Text.Text = Strings.T("page.empty.imported");
          Fit.Now(_importedEmptyText.Text);
        }
        // The cached sizes are cleared and the shown version reset, so the page's strip is redrawn
        // with the new words.
        _sizes.Clear();
        _shownVersion = -1;
        RelabelStripButton(_settings, "page.settings");
        RelabelStripButton(_importButton, "page.import");
        foreach (var icon in _stripIcons)
        {
          if (icon.Label == null)
          {
            continue;
          }
          // Each strip label gets its box width back and loses its narrowed and measured flags, so
          // it is fitted again from scratch.
          icon.Label.Width = icon.Box;
          icon.Narrowed = false;
          icon.Measured = false;
        }
        if (_sort != null)
        {
          // the dropdown's items keep their own stored strings, so each is given the new words
          var items = Traverse.Create(_sort).Field("m_items").GetValue<List<DropdownMenuItem>>();
          if (items != null)
          {
            for (var i = 0; i < items.Count && i < SortKeys.Length; i++)
            {
              items[i].SetValue(SortLabel(i), SortLabel(i));
              Fit.Label(items[i].m_text, shrinkOnly: false);
            }
          }
          // The shown selection is reset to the label of the current view's sort, because the old
          // label text would no longer match any item.
          _sort.setSelection(SortLabel(SortOf(ReplayLibrary.Current)));
          if (_sort.m_selectedItem?.m_text != null)
          {
            Fit.Label(_sort.m_selectedItem.m_text, shrinkOnly: false);
          }
        }
        ReplaysOptions.Rebuild();
        foreach (var set in Sets)
        {
          set.BuiltVersion = -1; // the open list's rows redraw with the new words
        }
        ReplayTimeline.Relabel();
        ReplayBar.Relabel();
        Plugin.Log.LogInfo("Replays: relabelled in " + Language.Describe());
      }
      catch (Exception e)
      {
        // A throw anywhere skips the remaining steps, is only logged, and never reaches the
        // caller.
        Plugin.Log.LogWarning("Replays relabel: " + e);
      }
    }

    private static void RelabelStripButton(Transform button, string key)
    {
      // A missing button, or one without a UIBButton below it, is left alone.
      var ui = button != null ? button.GetComponentInChildren<UIBButton>(true) : null;
      if (ui == null)
      {
        return;
      }
      ui.SetText(Strings.T(key));
      Fit.Label(ui.m_ButtonText, shrinkOnly: false);
    }
    internal static void PollTour()
    {
      // Unscaled time keeps the once-a-second check running even when the game's time scale is
      // zero, and nothing is polled while a tour runs.
      if (_touring || Time.unscaledTime < _nextTourPoll)
      {
        return;
      }
      _nextTourPoll = Time.unscaledTime + 1f;
      var trigger = Path.Combine(TourDir, "tour.txt");
      if (!File.Exists(trigger))
      {
        return;
      }
      string spec;
      try
      {
        spec = File.ReadAllText(trigger);
        // The trigger is deleted as soon as it is read, so one file starts one tour. If reading or
        // deleting throws, no tour starts and the file is looked for again a second later.
        File.Delete(trigger);
      }
      catch (Exception e)
      {
        Plugin.Log.LogWarning("Tour: can't read the trigger: " + e.Message);
        return;
      }
      _touring = true;
      Plugin.Instance.StartCoroutine(Tour(spec ?? ""));
    }

    // spec: locales, and "page" and/or "bar"; anything unknown in it is ignored
    private static IEnumerator Tour(string spec)
    {
      // For example, "deDE, page" gives just deDE if it is among TourLocales, with the page shots
      // wanted and the bar shots not. An empty file gives every tour locale and both parts.
      // Matching is exact and case-sensitive.
      var words = spec.Split(new[] { ' ', ',', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
      var locales = words.Where(w => TourLocales.Contains(w)).ToList();
      if (locales.Count == 0)
      {
        locales = TourLocales.ToList();
      }
      // neither word means both; "page" or "bar" by itself narrows to that one
      var wantedPanel = words.Contains("page") || !words.Contains("bar");
      var wantedTimeline = words.Contains("bar") || !words.Contains("page");
      var original = LocaleSwitch.Current ?? "enUS";
      // Each run writes into its own folder named by local date and time to the second.
      var run = Path.Combine(TourDir, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
      Directory.CreateDirectory(run);
      Plugin.Log.LogInfo("Tour: " + string.Join(" ", locales) + (wantedPanel ? " page" : "") + (wantedTimeline ? " bar" : "") + " into " + run + " (client " + original + ")");
      var done = new List<string>();
      yield return Run(TourSteps(locales, wantedPanel, wantedTimeline, run, done));
      // This cleanup runs even when a step failed, because Run swallows the exception and returns
      // normally.
      ReplayBar.TourMouse = null;
      ReplayBar.TourEvent = -1;
      if (ReplayTimeline.Previewing)
      {
        ReplayTimeline.StopPreview("tour done");
      }
      // The client goes back to the locale it had before the tour, falling back to enUS if that
      // was unknown, and the page is relabelled in it.
      yield return Run(LocaleSwitch.To(original));
      Language.Tour(null);
      Relabel();
      try
      {
        // done.txt lists each shot recorded in done, one per line.
        File.WriteAllText(Path.Combine(run, "done.txt"), string.Join("\n", done) + "\n", System.Text.Encoding.UTF8);
      }
      catch (Exception e)
      {
        Plugin.Log.LogWarning("Tour: " + e.Message);
      }
      Plugin.Log.LogInfo(string.Format("Tour done: {0} shots in {1}", done.Count, run));
      // The flag is cleared only here, so PollTour stays idle for the whole tour.
      _touring = false;
    }

    // a yield inside a try with a catch is an error in C#; a stack of enumerators is the workaround
    private static IEnumerator Run(IEnumerator root)
    {
      var stack = new Stack<IEnumerator>();
      stack.Push(root);
      // A yielded IEnumerator is pushed and run in place, so nested steps share one Unity
      // coroutine. A CustomYieldInstruction such as WaitForSecondsRealtime, and a null frame wait,
      // are handed on to Unity instead.
      while (stack.Count > 0)
      {
        var top = stack.Peek();
        object step;
        try
        {
          if (!top.MoveNext())
          {
            stack.Pop();
            continue;
          }
          step = top.Current;
        }
        catch (Exception e)
        {
          // Only the enumerator that threw is dropped, and its parent resumes at its next step.
          Plugin.Log.LogWarning(string.Format("Tour: a step failed ({0}): {1}", top.GetType().Name, e));
          stack.Pop();
          continue;
        }
        if (step is IEnumerator inner && step is not CustomYieldInstruction)
        {
          stack.Push(inner);
        }
        else
        {
          yield return step;
        }
      }
    }

    private static void Try(string what, Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        // Only the exception's type and message are logged, and the tour goes on.
        Plugin.Log.LogWarning("Tour: " + what + ": " + e.GetType().Name + ": " + e.Message);
      }
    }

    private static IEnumerator TourSteps(List<string> locales, bool wantedPanel, bool wantedTimeline, string run, List<string> done)
    {
      // Every later shot depends on the page being open, so the whole tour ends here if it is not.
      yield return ToPage();
      if (!PageShown)
      {
        Plugin.Log.LogWarning("Tour: the Replays page didn't open");
        yield break;
      }
      if (wantedPanel)
      {
        foreach (var code in locales)
        {
          var ok = false;
          // The callback reports whether the switch worked, and a locale that failed gets no
          // shots.
          yield return UseLanguage(code, r => ok = r);
          if (ok)
          {
            yield return PageShots(Path.Combine(run, code), done);
          }
        }
      }
      if (!wantedTimeline)
      {
        yield break;
      }
      ReplayLibrary.Show(ReplayLibrary.Recent);
      // The bar previews the first recent game whose id does not contain _seed.
      var pick = ReplayLibrary.Recent.Entries.FirstOrDefault(e => !e.Id.Contains("_seed"))?.Id;
      if (pick == null)
      {
        Plugin.Log.LogWarning("Tour: no recent game for the bar");
        yield break;
      }
      if (!ReplayTimeline.Previewing)
      {
        // The preview is only toggled when none is running, since a second toggle would close it.
        ReplayTimeline.TogglePreview(pick);
      }
      yield return Until(() => ReplayBar.Showing, 60f);
      if (!ReplayBar.Showing)
      {
        Plugin.Log.LogWarning("Tour: the bar preview didn't load");
        yield break;
      }
      foreach (var code in locales)
      {
        var ok = false;
        yield return UseLanguage(code, r => ok = r);
        if (ok)
        {
          yield return BarShots(Path.Combine(run, code), done);
        }
      }
      ReplayBar.TourMouse = null;
      ReplayTimeline.StopPreview("tour bar done");
    }

    private static IEnumerator ToPage()
    {
      if (PageShown)
      {
        yield break;
      }
      // This first waits, for up to four minutes, for a settled HUB or BACON scene, then lets it
      // rest for three seconds.
      yield return Until(() => SceneMgr.Get() != null && !SceneMgr.Get().IsTransitioning()
        && (SceneMgr.Get().GetMode() == SceneMgr.Mode.HUB
          || SceneMgr.Get().GetMode() == SceneMgr.Mode.BACON), timeout: 240f);
      yield return new WaitForSecondsRealtime(3f);
      var scene = SceneMgr.Get();
      // Outside BACON the scene is switched and given time to load before the page is opened.
      if (scene != null && scene.GetMode() != SceneMgr.Mode.BACON)
      {
        scene.SetNextMode(SceneMgr.Mode.BACON);
        yield return Until(() => BaconDisplay.Get() != null && !SceneMgr.Get().IsTransitioning(), timeout: 60f);
        yield return new WaitForSecondsRealtime(4f);
      }
      OpenPage();
      yield return Until(() => _pageReady && PageShown, timeout: 30f);
      yield return RowsBuilt();
    }

    private static IEnumerator UseLanguage(string code, Action<bool> ok)
    {
      // An unknown code switches the client to enUS, but Language.Tour still gets the code as
      // written.
      var target = Locales.Known(code) ? code : "enUS";
      var switched = false;
      yield return LocaleSwitch.To(target, r => switched = r);
      if (!switched)
      {
        Plugin.Log.LogWarning("Tour: skipping " + code);
        ok(false);
        yield break;
      }
      Language.Tour(code);
      Relabel();
      yield return RowsBuilt();
      ok(true);
    }

    private static IEnumerator RowsBuilt()
    {
      yield return null;
      // Waits until every list has drawn its current version with nothing queued or loading, or
      // 12 seconds run out; the first yield lets Relabel's reset of BuiltVersion take effect
      // first.
      yield return Until(() => Sets.All(s => s.BuiltVersion == s.View.Version && s.Queue.Count == 0 && s.Loading == 0), timeout: 12f);
      // After the lists report done, a further 1.5 seconds passes before any shot is taken.
      yield return new WaitForSecondsRealtime(1.5f);
    }

    // one language's pictures of the page: the lists, the sort menu, the empty states, the settings and the popups,
    // then a trip to the lobby and back
    private static IEnumerator PageShots(string dir, List<string> done)
    {
      Directory.CreateDirectory(dir);
      ReplayLibrary.Show(ReplayLibrary.Recent);
      yield return new WaitForSecondsRealtime(1f);
      // The numbered names keep each locale's folder in the order the shots were taken.
      yield return Shot(dir, "01-recent", 1f, done);
      // A status message is raised only so that the next shot captures it.
      UIStatus.Get()?.AddInfo(Strings.T("share.copied"));
      yield return new WaitForSecondsRealtime(0.5f);
      yield return Shot(dir, "02-status", 1f, done);
      ReplayLibrary.Show(ReplayLibrary.Saved);
      yield return new WaitForSecondsRealtime(1.2f);
      yield return Shot(dir, "03-saved", 1f, done);
      if (_sort != null)
      {
        // The sort menu is opened for its shot and then cancelled, so the page is left as before.
        _sort.onUserPressedButton();
        yield return new WaitForSecondsRealtime(0.6f);
        yield return Shot(dir, "04-sort-menu", 1f, done);
        _sort.onUserCancelled();
        yield return new WaitForSecondsRealtime(0.4f);
      }
      yield return EmptyShot(dir, "05-empty-saved", "05b-empty-saved-tip", _emptyText, done);
      ReplayLibrary.Show(ReplayLibrary.Imported);
      yield return new WaitForSecondsRealtime(1.2f);
      yield return Shot(dir, "06-imported", 1f, done);
      yield return EmptyShot(dir, "07-empty-imported", "07b-empty-imported-tip", _importedEmptyText, done);
      ReplayLibrary.Show(ReplayLibrary.Recent);
      yield return new WaitForSecondsRealtime(0.8f);
      // The popups that follow carry the current language's strings with sample numbers, such as 3
      // for the keep-fewer body.
      Try("settings popup", ReplaysOptions.Show);
      yield return new WaitForSecondsRealtime(0.8f);
      yield return Shot(dir, "08-settings", 1f, done);
      Try("settings tooltip", ReplaysOptions.TourTip);
      yield return new WaitForSecondsRealtime(0.5f);
      yield return Shot(dir, "08b-settings-tip", 1f, done);
      ReplaysOptions.Hide();
      yield return new WaitForSecondsRealtime(0.5f);
      yield return PopupShot(dir, "09-keep-fewer", done, () => ConfirmPopup.Ask(Strings.T("options.keepFewer.title"), Strings.N("options.keepFewer.body", 3), Strings.T("options.delete"), null, null));
      yield return PopupShot(dir, "10-remove-imported", done, () => ConfirmPopup.Ask(Strings.T("popup.removeImported.title"), Strings.T("popup.removeImported.starred"), Strings.T("confirm.remove"), null, null));
      yield return PopupShot(dir, "11-unsave", done, () => ConfirmPopup.Ask(Strings.T("popup.unsave.title"), Strings.T("popup.unsave.staysImported"), Strings.T("confirm.remove"), null, null));
      yield return PopupShot(dir, "12-delete-replay", done, () => ConfirmPopup.Ask(Strings.T("popup.deleteReplay.title"), Strings.N("popup.deleteReplay.body", Plugin.KeepGames.Value), Strings.T("options.delete"), null, null));
      yield return PopupShot(dir, "13-folder-refused", done, () => Alert(Strings.T("folder.another.title"), Strings.T("folder.another.insideHs")));
      yield return PopupShot(dir, "14-folder-wait", done, () => DialogManager.Get().ShowPopup(new AlertPopup.PopupInfo
      {
        m_headerText = Strings.T("folder.pick.header"),
        m_text = Strings.T("folder.pick.message"),
        m_responseDisplay = AlertPopup.ResponseDisplay.CANCEL,
      }));
      yield return PopupShot(dir, "15-import-results", done, () => Alert(Strings.T("import.result.some"), ImportText(SampleResults())));
      yield return PopupShot(dir, "16-bug", done, () => DialogManager.Get().ShowPopup(new AlertPopup.PopupInfo
      {
        m_headerText = Strings.T("bug.title"),
        m_text = BugReport.PopupText(saving: true),
        m_responseDisplay = AlertPopup.ResponseDisplay.CONFIRM_CANCEL,
        m_confirmText = Strings.T("bug.open"),
        m_cancelText = GameStrings.Get("GLOBAL_CANCEL"),
      }));
      // Hiding the page gives the lobby shot, and the page is then reopened so the next locale
      // starts from it.
      HidePage();
      yield return new WaitForSecondsRealtime(1.8f);
      yield return Shot(dir, "17-lobby", 1f, done);
      OpenPage();
      yield return Until(() => PageShown, timeout: 10f);
      yield return new WaitForSecondsRealtime(1.5f);
    }

    // one list shown empty, its ? tip, and the ? tapped
    private static IEnumerator EmptyShot(string dir, string name, string tipName, RowText empty, List<string> done)
    {
      // A list that has no empty-state text is skipped without any shots.
      if (empty == null)
      {
        yield break;
      }
      // The size text is hidden and the empty text shown, then the strip and view controls are
      // placed again, which makes the list look empty whatever it holds.
      ShowStripText(_sizeText, false);
      ShowStripText(empty, true);
      PlaceStrip(Layout.Current);
      PlaceViewControls(Layout.Current);
      yield return new WaitForSecondsRealtime(0.5f);
      yield return Shot(dir, name, 1f, done);
      Try("empty list tooltip", TourEmptyTip);
      yield return new WaitForSecondsRealtime(0.5f);
      yield return Shot(dir, tipName, 1f, done);
      HideEmptyTip();
      Try("empty list ? click", TourEmptyTap);
      yield return new WaitForSecondsRealtime(1.5f);
      // The third name is made from the tip name, so "05b-empty-saved-tip" becomes
      // "05c-empty-saved-click".
      yield return Shot(dir, tipName.Replace("-tip", "-click").Replace("b-", "c-"), 1f, done);
      // The shown version is reset as in Relabel, and one frame passes before the caller goes on.
      _shownVersion = -1;
      yield return null;
    }

    // import results of each kind; ids taken from the recent list, so read these shots against it
    private static List<ImportResult> SampleResults()
    {
      // Up to four recent entries without _seed are used. Entries 0 and 1 become imports, entry 2
      // an existing one and entry 3 a refusal with its hero blanked. With fewer entries, the later
      // kinds are missing.
      var picks = ReplayLibrary.Recent.Entries.Where(e => !e.Id.Contains("_seed")).Take(4).ToList();
      var list = new List<ImportResult>();
      for (var i = 0; i < picks.Count; i++)
      {
        var entry = picks[i];
        var start = entry.Start ?? "";
        var result = new ImportResult
        {
          file = entry.Id + ".jsonl.gz", id = entry.Id, hero = entry.Hero, place = entry.Place,
          start = start,
        };
        if (i < 2)
        {
          result.result = "imported";
        }
        else if (i == 2)
        {
          result.result = "exists";
          result.code = "alreadyIn";
          result.detail = "Saved";
        }
        else
        {
          result.result = "refused";
          result.code = "notBattlegrounds";
          result.reason = "not a Battlegrounds game with a player to watch";
          result.hero = "";
        }
        list.Add(result);
      }
      return list;
    }

    // the bar's pictures: every button hovered, one of each kind of event, and the first gap
    private static IEnumerator BarShots(string dir, List<string> done)
    {
      Directory.CreateDirectory(dir);
      yield return new WaitForSecondsRealtime(0.8f);
      for (var i = 0; i < ReplayBar.ButtonCount; i++)
      {
        // TourMouse places the bar's pointer on each button centre in turn, so each hover state is
        // captured.
        ReplayBar.TourMouse = ReplayBar.ButtonCentre(i);
        yield return new WaitForSecondsRealtime(0.6f);
        yield return Shot(dir, $"b{i}-button", BarShare, done);
      }
      foreach (var point in TourEvents())
      {
        ReplayBar.TourMouse = ReplayBar.TrackPoint(point.Ms);
        // TourEvent is set along with the pointer for each event and cleared to -1 after the last
        // one.
        ReplayBar.TourEvent = point.Index;
        yield return new WaitForSecondsRealtime(0.6f);
        yield return Shot(dir, "e-" + Slug(point), BarShare, done);
      }
      ReplayBar.TourEvent = -1;
      if (ReplayTimeline.Gaps.Count > 0)
      {
        var gap = ReplayTimeline.Gaps[0];
        // The pointer goes to the middle of the first gap. For example, x = 10000 and y = 14000
        // put it at 12000.
        ReplayBar.TourMouse = ReplayBar.TrackPoint((gap.x + gap.y) / 2f);
        yield return new WaitForSecondsRealtime(0.6f);
        yield return Shot(dir, "g0-gap", BarShare, done);
      }
      ReplayBar.TourMouse = null;
      yield return new WaitForSecondsRealtime(0.3f);
    }

    // several stops can share a kind: one of each, earliest first, for the screenshots
    private static IEnumerable<ReplayTimeline.Point> TourEvents()
    {
      var points = ReplayTimeline.Points;
      // Null points are dropped and the earliest point of each slug is kept, with the result
      // ordered by time. For example, A at 5000, B at 2000 and A at 1000 give A at 1000, then B at
      // 2000.
      return points == null
        ? Enumerable.Empty<ReplayTimeline.Point>()
        : points.Where(p => p != null).GroupBy(Slug, (_, group) => group.OrderBy(p => p.Ms).First()).OrderBy(p => p.Ms).ToList();
    }
  }
}
