using System;
using System.IO;
using System.Runtime.InteropServices;
using BepInEx.Bootstrap;
using HarmonyLib;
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

    /// <summary>Whether the recordings folder was there once the loader had made the plugin.</summary>
    public static bool RecordingsMade { get; private set; }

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
        RecordingsMade = Directory.Exists(Plugin.Recordings);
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

    /// <summary>Frames `ms` apart until the condition holds (or, by default, about ten seconds pass).</summary>
    public static bool Until(Func<bool> condition, int frames = 300, int ms = 30)
    {
        for (var i = 0; i < frames; i++)
        {
            if (condition()) return true;
            Frames(1);
            System.Threading.Thread.Sleep(ms);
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
        // the scan ends when its process has gone (on a pool thread), and the next frame loads its rows
        var scan = Traverse.Create(typeof(ReplayServerProcess));
        Assert.True(Until(() =>
        {
            lock (scan.Field("Gate").GetValue()) return scan.Field("_scan").GetValue() == null && !scan.Field<bool>("_scanDone").Value;
        }));
    }

    private const string Packets = "{\"seq\":0,\"ms\":0,\"kind\":\"connect\"}\n"
        + "{\"seq\":1,\"ms\":60000,\"kind\":\"packet\",\"dir\":\"s2c\",\"type\":19,\"len\":0,\"body\":\"\"}\n";

    /// <summary>Just these games in the folder: the catalog rows, and a recording for each.</summary>
    public static void Games(string folder, params string[] rows)
    {
        Directory.CreateDirectory(folder);
        foreach (var file in Directory.GetFiles(folder, "*.jsonl*")) File.Delete(file);
        foreach (var row in rows) File.WriteAllText(Path.Combine(folder, row[..row.IndexOf('|')] + ".jsonl"), Packets);
        File.WriteAllLines(Path.Combine(folder, ".catalog.txt"), rows);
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

    [DllImport("libc")] private static extern int dup(int fd);
    [DllImport("libc")] private static extern int dup2(int fd, int to);
    [DllImport("libc")] private static extern int open(string path, int flags, int mode);
    [DllImport("libc")] private static extern int close(int fd);

    /// <summary>What the programs that the action starts write to the standard output they
    /// inherit (this process's, sent to a file meanwhile), once it holds `until`.</summary>
    public static string Output(Action action, string until)
    {
        var file = Path.Combine(Folder, "stdout.txt");
        int stdout = dup(1), to = open(file, 0x241, 420);
        dup2(to, 1);
        try
        {
            action();
            Assert.True(Until(() => File.ReadAllText(file).Contains(until)));
        }
        finally
        {
            dup2(stdout, 1);
            close(to);
            close(stdout);
        }
        return File.ReadAllText(file);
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
