/*
 * Shows a Windows folder dialog or a multi-select open-file dialog by running a PowerShell script
 * in a hidden child process, while an in-game cancel popup stays on screen. Pick and PickFiles
 * build the dialog script and hand it to Run. Run starts the process, collects its standard output
 * asynchronously and shows the popup. The exit handler runs off the Unity thread, so it only
 * stores the output and sets _exited. Update must be called regularly on the main thread to
 * dispose the process, hide the popup and invoke the callback. The static fields allow one picker
 * at a time.
 */
namespace HsPuzzleBridge {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Text;
    using HsPuzzleBridge.Localization;

    // Native file pickers as a PowerShell process. A cancel popup stays on
    // screen while the dialog is open.
    internal static class FolderPicker {
        static Process _process;
        static AlertPopup _modal;
        static Action<string> _done;
        /// <summary>
        /// Written by the process Exited handler on another thread and read by Update, hence
        /// volatile.
        /// </summary>
        static volatile bool _exited;
        static string _result;

        public static bool Open => _process != null;

        public static void Pick(string description, string message, Action<string> done) {
            // A call while a picker is open is ignored, and its callback is never invoked.
            if (Open) return;
            string dialog = @"$d = New-Object System.Windows.Forms.FolderBrowserDialog
$d.Description = '" + PsQuote(description) + @"'
$d.ShowNewFolderButton = $true
$d.SelectedPath = [Environment]::GetFolderPath('MyDocuments')
if ($d.ShowDialog($owner) -eq [System.Windows.Forms.DialogResult]::OK) { [Console]::Out.Write($d.SelectedPath) }
";
            // Normalises line endings so the script has the same "\n" separators as the rest of
            // the script that Run assembles.
            dialog = dialog.Replace("\r\n", "\n");
            // An empty output means the dialog was cancelled or closed, and it is reported as
            // null.
            Run(dialog, Strings.T("folder.pick.header"), message, (string output) => done(string.IsNullOrEmpty(output) ? null : output));
        }

        public static void PickFiles(string title, string filter, string message, Action<List<string>> done) {
            if (Open) return;
            string dialog = string.Concat(
                "$d = New-Object System.Windows.Forms.OpenFileDialog\n",
                "$d.Title = '", PsQuote(title), "'\n",
                "$d.Filter = '", PsQuote(filter), "'\n",
                "$d.Multiselect = $true\n",
                "$d.InitialDirectory = Join-Path $env:USERPROFILE 'Downloads'\n",
                "if ($d.ShowDialog($owner) -eq [System.Windows.Forms.DialogResult]::OK) { $d.FileNames | ForEach-Object { [Console]::Out.WriteLine($_) } }\n");
            Run(dialog, Strings.T("folder.files.header"), message, (string output) => {
                List<string> files = new List<string>();
                // Each output line is one file. Trimming removes stray "\r" and blank lines, so
                // "C:\x.txt\n\n" yields one entry.
                string[] lines = (output ?? "").Split(new[] { '\n' });
                for (int i = 0; i < lines.Length; i++) if (lines[i].Trim().Length > 0) files.Add(lines[i].Trim());
                done(files);
            });
        }

        private static void Run(string dialog, string header, string message, Action<string> done) {
            // Resetting the state here keeps a result from an earlier picker from leaking into
            // this one.
            _done = done;
            _exited = false;
            _result = null;
            // An invisible, topmost owner form is created so the dialog opens in front of the game
            // window.
            string script =
                "[Console]::OutputEncoding = [Text.Encoding]::UTF8\n" +
                "Add-Type -AssemblyName System.Windows.Forms\n" +
                "$owner = New-Object System.Windows.Forms.Form -Property @{TopMost=$true; ShowInTaskbar=$false; Opacity=0; StartPosition='CenterScreen'}\n" +
                "$owner.Show(); $owner.Activate()\n" +
                dialog +
                "$owner.Close()\n";
            var start = new ProcessStartInfo {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -STA -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            try {
                _process = new Process { StartInfo = start, EnableRaisingEvents = true };
                StringBuilder output = new StringBuilder();
                // Each output line gets a "\n" appended, so PickFiles can split the combined text
                // again.
                _process.OutputDataReceived += (_, e) => { if (e.Data != null) output.Append(e.Data).Append('\n'); };
                _process.Exited += (_, __) => {
                    // WaitForExit drains the redirected stream; the flag is polled from Unity.
                    try { _process.WaitForExit(); } catch { }
                    _result = output.ToString().Trim();
                    _exited = true;
                };
                _process.Start();
                _process.BeginOutputReadLine();
                Plugin.Log.LogInfo("Folder picker opened");
            } catch (Exception ex) {
                Plugin.Log.LogWarning("Folder picker failed to start: " + ex.Message);
                _process = null;
                _done = null;
                done(null);
                return;
            }
            // Cancelling the popup kills the picker process.
            DialogManager.Get().ShowPopup(new AlertPopup.PopupInfo {
                m_headerText = header,
                m_text = message,
                m_responseDisplay = AlertPopup.ResponseDisplay.CANCEL,
                m_responseCallback = (AlertPopup.Response _, object __) => { _modal = null; Kill(); },
            }, (DialogBase popup, object _) => { _modal = popup as AlertPopup; if (!Open && _modal != null) { _modal.Hide(); _modal = null; } return true; });
        }

        public static void Update() {
            // Nothing happens until the exit handler has stored the output.
            if (_process == null || !_exited) return;
            _process.Dispose();
            _process = null;
            if (_modal != null) { _modal.Hide(); _modal = null; }
            string result = string.IsNullOrEmpty(_result) ? null : _result;
            Plugin.Log.LogInfo("Folder picker closed: " + (result ?? "cancelled"));
            // _done is cleared before the call, so a callback that opens a new picker keeps its
            // own _done.
            var done = _done;
            _done = null;
            if (done != null) done(result);
        }

        // PowerShell single-quoted string: every kind of single quote it accepts is doubled.
        private static string PsQuote(string text) => text.Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018")
            .Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A")
            .Replace("\u201B", "\u201B\u201B");

        private static void Kill() {
            try {
                // Skipping already-exited processes avoids a needless Kill. Any exception is only
                // logged.
                if (_process != null && !_process.HasExited) _process.Kill();
            } catch (Exception ex) { Plugin.Log.LogWarning("Folder picker: " + ex.Message); }
        }
    }
}
