using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The dialogs share one X display, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs a built program as the README starts it: mono with MONO_IOMAP=all, stubs/ first on PATH and
// a temporary HOME, whose Desktop and .local/share Mono uses. Dialogs are answered through xdotool.
internal sealed class Run : IDisposable {
    internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    internal static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", ".."));
    internal const string Launcher = "Desktop Commander Launcher.exe";
    internal const string StartScript = "Start Desktop Commander.cmd";
    internal readonly string Home = Path.Combine(Path.GetTempPath(), "run-" + Guid.NewGuid().ToString("N"));
    internal readonly List<string> Output = new List<string>();
    private Process process;

    internal Run(bool desktop = true) { Directory.CreateDirectory(desktop ? Desktop : Home); }

    internal string Desktop { get { return Path.Combine(Home, "Desktop"); } }
    internal string LocalAppData { get { return Path.Combine(Home, ".local", "share"); } }
    internal string Shim { get { return Path.Combine(LocalAppData, "Programs", "nodejs", "desktop-commander.cmd"); } }

    internal Run Start(string program, string argument = "") {
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, program) + "\" " + argument) { UseShellExecute = false, RedirectStandardOutput = true };
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + info.EnvironmentVariables["PATH"];
        Output.Clear();
        process = Process.Start(info);
        process.OutputDataReceived += (sender, line) => { if (line.Data != null) lock (Output) Output.Add(line.Data); };
        process.BeginOutputReadLine();
        return this;
    }

    // Waits for the program to end; Output then holds all that it and the stand-ins printed.
    internal int Exit() {
        Assert.True(process.WaitForExit(60000), "the program did not end");
        process.WaitForExit();
        return process.ExitCode;
    }

    internal void WriteFile(string path, string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    // The id of a shown window with this title that is none of those given, once it shows.
    internal string Window(string title, params string[] besides) {
        for (int tries = 0; tries < 600; tries++) {
            string found = Shown("^" + title + "$").FirstOrDefault(id => !besides.Contains(id));
            if (found != null) return found;
            Assert.False(process.HasExited, "the program ended before " + title + " showed");
            Thread.Sleep(100);
        }
        throw new TimeoutException(title + " did not show");
    }

    // Sends a key to a window and, unless told otherwise, waits until the window has closed.
    internal static void Key(string window, string key, bool closes = true) {
        Xdotool("windowfocus", "--sync", window, "key", key);
        for (int tries = 0; closes && Shown(".").Contains(window); tries++) {
            Assert.True(tries < 600, "the window did not close");
            Thread.Sleep(100);
        }
    }

    internal static void Click(string window, int y) { Xdotool("mousemove", "--window", window, "205", y.ToString(), "click", "1"); }

    private static string[] Shown(string title) { return Xdotool("search", "--onlyvisible", "--name", title).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); }

    private static string Xdotool(params string[] args) {
        using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false, RedirectStandardOutput = true })) {
            string output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return output;
        }
    }

    public void Dispose() {
        if (process != null && !process.HasExited) process.Kill();
        Directory.Delete(Home, true);
    }
}
