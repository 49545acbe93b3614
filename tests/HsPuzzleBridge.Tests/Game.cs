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
        Chainloader.Start(root);
        ClientStart.Boot();
        Step(2);
        return root;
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
