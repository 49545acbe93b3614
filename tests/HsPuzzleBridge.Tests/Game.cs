using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HsPuzzleBridge.Tests;

/// <summary>One game folder for the whole run, with the plugin loaded from it by the BepInEx
/// stand-in's loader and the client stand-in booted, as the host example does.</summary>
internal static class Game
{
    private static readonly Lazy<string> Root = new(Start);

    public static string Folder => Root.Value;
    public static string BepInExFolder => Path.Combine(Folder, "BepInEx");

    private static string Start()
    {
        var root = Path.Combine(Path.GetTempPath(), "hsbridge-tests-" + Guid.NewGuid().ToString("N"));
        var plugins = Path.Combine(root, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugins, "HsPuzzleBridge.dll"));
        // As the host example lays it: the replay server's stand-in in the plugin's server folder,
        // run by this machine's python3.
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(repo.FullName, "stubs", "hsserver"))) repo = repo.Parent;
        Copy(Path.Combine(repo.FullName, "stubs", "hsserver", "hsserver"), Path.Combine(plugins, "HsPuzzleBridge", "server", "hsserver"));
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(root, "BepInEx", "config", "hspuzzlebridge.cfg"), "[Replay]\nPythonExe = python3\n"
            + $"LocalServerPort = {FreePort()}\nControlPort = {FreePort()}\n");
        Chainloader.Start(root);
        ClientStart.Boot();
        Step(2);
        return root;
    }

    /// <summary>A port nothing listens on, so that runs beside each other don't share a server.</summary>
    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*.py")) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
    }

    /// <summary>Frames in real time until the condition holds (or about ten seconds pass).</summary>
    public static bool Until(Func<bool> condition)
    {
        for (var i = 0; i < 300; i++)
        {
            if (condition()) return true;
            Frames(1);
            System.Threading.Thread.Sleep(30);
        }
        return condition();
    }

    /// <summary>The Replays page opened anew from the lobby, once the catalog scan that opening
    /// it starts is over.</summary>
    public static void OpenPage()
    {
        // a game that a test left may still be ending, and take the client elsewhere first
        Assert.True(Until(() =>
        {
            var scenes = SceneMgr.Get();
            if (ReplaysUi.PageShown) Element("BackButton")?.Click();
            if (scenes.GetMode() != SceneMgr.Mode.BACON && !scenes.IsTransitioning()) scenes.SetNextMode(SceneMgr.Mode.BACON);
            return !ReplaysUi.PageShown && scenes.GetMode() == SceneMgr.Mode.BACON && !scenes.IsTransitioning() && Element("ReplaysButton") != null;
        }), $"{SceneMgr.Get().GetMode()} page {ReplaysUi.PageShown} button {Element("ReplaysButton") != null}");
        var log = LogFrom();
        Element("ReplaysButton").Click();
        Assert.True(Until(() => ReplaysUi.PageShown && log().Contains(ReplayLibrary.ImportedDir + ":")));
        // the scan's last line comes just before it ends; the rows are loaded again then
        for (var i = 0; i < 10; i++)
        {
            Frames(1);
            System.Threading.Thread.Sleep(30);
        }
    }

    /// <summary>The first active clickable of that name, as the host's click line finds it.</summary>
    public static PegUIElement Element(string name)
    {
        foreach (var element in UnityEngine.Object.FindObjectsOfType<PegUIElement>())
            if (element.name == name || element.transform.parent?.name == name) return element;
        return null;
    }

    public static void Frames(int count)
    {
        _ = Root.Value;
        Step(count);
    }

    private static void Step(int count)
    {
        for (var i = 0; i < count; i++) FrameLoop.Step(1f / 30f);
    }

    /// <summary>A key pressed with modifiers held for one frame.</summary>
    public static void Press(KeyCode key, params KeyCode[] held)
    {
        foreach (var k in held) FrameLoop.KeyDown(k);
        FrameLoop.KeyDown(key);
        Frames(1);
        FrameLoop.KeyUp(key);
        foreach (var k in held) FrameLoop.KeyUp(k);
        Frames(1);
    }

    /// <summary>What the log file holds from now on.</summary>
    public static Func<string> LogFrom()
    {
        var path = Path.Combine(BepInExFolder, "LogOutput.log");
        var start = File.Exists(path) ? new FileInfo(path).Length : 0;
        return () =>
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(start, SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        };
    }
}
