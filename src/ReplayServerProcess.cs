using System;
using System.Diagnostics;
using System.Text;

namespace HsPuzzleBridge;

/// <summary>
/// Runs the replay server (`-m hsserver`) and its catalog scans (`-m hsserver.catalog`) with the
/// plugin's Python, in the server folder, with their output in the log.
/// </summary>
internal static class ReplayServerProcess
{
    private static Process _server;

    // The scan fields are touched from the main thread and from Exited on a pool thread, so they
    // are only read or written under Gate.
    private static readonly object Gate = new object();
    private static Process _scan;
    private static bool _scanAgain, _scanDone;

    /// <summary>Starts the replay server unless it is running.</summary>
    public static void EnsureRunning()
    {
        if (_server != null && !_server.HasExited) return;
        _server?.Dispose();
        _server = null;
        var args = new StringBuilder("-m hsserver --host ").Append(ReplaysUi.Quote(Plugin.LocalServerHost.Value))
            .Append(" --control-port ").Append(Plugin.ControlPort.Value)
            .Append(" --game-port ").Append(Plugin.LocalServerPort.Value)
            .Append(" --game-handle ").Append(Plugin.LocalGameHandle.Value);
        Folders(args);
        var p = Make("Replay server", args);
        p.Exited += (_, __) =>
        {
            // A server that ends without Stop (a port taken, a crash) is worth a line: the next
            // EnsureRunning starts a new one.
            if (ReferenceEquals(p, _server)) Plugin.Log.LogWarning($"Replay server ended by itself (exit code {p.ExitCode})");
        };
        if (Run(p, "Replay server"))
        {
            _server = p;
            Plugin.Log.LogInfo($"Replay server started (pid {p.Id}): control {Plugin.LocalServerHost.Value}:{Plugin.ControlPort.Value}, game port {Plugin.LocalServerPort.Value}");
        }
    }

    /// <summary>Ends the replay server, if it runs, and says why in the log.</summary>
    public static void Stop(string why)
    {
        var p = _server;
        _server = null;
        if (p == null) return;
        try
        {
            if (!p.HasExited)
            {
                Plugin.Log.LogInfo($"Replay server stopped: {why}");
                KillTree(p);
                // The ports are free only once it has gone, and the next EnsureRunning may follow
                // at once.
                p.WaitForExit(2000);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Replay server: can't stop it: {e.Message}");
        }
        p.Dispose();
    }

    /// <summary>Runs one catalog scan; asked for while one runs, it runs after that one.</summary>
    public static void ScanCatalog()
    {
        lock (Gate)
        {
            if (_scan != null)
            {
                _scanAgain = true;
                return;
            }
            StartScan();
        }
    }

    /// <summary>True once after each catalog scan has finished.</summary>
    public static bool TakeScanDone()
    {
        lock (Gate)
        {
            var done = _scanDone;
            _scanDone = false;
            return done;
        }
    }

    // Called under Gate.
    private static void StartScan()
    {
        var args = new StringBuilder("-m hsserver.catalog --keep ").Append(Plugin.KeepGames.Value);
        Folders(args);
        var p = Make("Catalog", args);
        p.Exited += (_, __) =>
        {
            // Exited can come before the last output lines: this waits for them, outside Gate.
            p.WaitForExit();
            lock (Gate)
            {
                if (!ReferenceEquals(p, _scan)) return;
                _scan = null;
                _scanDone = true;
                p.Dispose();
                if (_scanAgain)
                {
                    _scanAgain = false;
                    StartScan();
                }
            }
        };
        // Set before the start, so that an Exited that comes at once finds it.
        _scan = p;
        if (!Run(p, "Catalog")) _scan = null;
    }

    // The library folders, as both the server and the scan take them.
    private static void Folders(StringBuilder args)
    {
        args.Append(" --recent ").Append(ReplaysUi.Quote(Plugin.Recordings));
        if (ReplayLibrary.HasSavedDir) args.Append(" --saved ").Append(ReplaysUi.Quote(ReplayLibrary.SavedDir));
        args.Append(" --imported ").Append(ReplaysUi.Quote(ReplayLibrary.ImportedDir));
    }

    // Python as ReplaysUi.Import runs it: "-I" only for the bundled interpreter, in the server
    // folder, without a window, each output line into the log.
    private static Process Make(string name, StringBuilder args)
    {
        if (Plugin.PythonExe.Value.Length == 0) args.Insert(0, "-I ");
        var p = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = Plugin.Python,
                Arguments = args.ToString(),
                WorkingDirectory = Plugin.Server,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            },
            EnableRaisingEvents = true,
        };
        DataReceivedEventHandler log = (_, e) =>
        {
            if (e.Data != null) Plugin.Log.LogInfo(name + ": " + e.Data);
        };
        p.OutputDataReceived += log;
        p.ErrorDataReceived += log;
        return p;
    }

    private static bool Run(Process p, string name)
    {
        try
        {
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{name}: didn't start ({p.StartInfo.FileName} {p.StartInfo.Arguments}): {e.Message}");
            p.Dispose();
            return false;
        }
    }

    // A venv's python.exe on Windows is a launcher that runs the real interpreter as its child;
    // killing the launcher alone would leave the ports held. Newer runtimes kill a tree
    // themselves, the game's Mono does not, so on Windows taskkill does it there.
    private static void KillTree(Process p)
    {
        var tree = typeof(Process).GetMethod("Kill", new[] { typeof(bool) });
        if (tree != null)
        {
            tree.Invoke(p, new object[] { true });
        }
        else if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            using var kill = Process.Start(new ProcessStartInfo("taskkill", $"/T /F /PID {p.Id}")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            kill?.WaitForExit(2000);
        }
        else
        {
            p.Kill();
        }
    }
}
