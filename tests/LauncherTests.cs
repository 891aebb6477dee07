/*
 * Drives the launcher under mono through Run, each test in a throwaway home that Dispose deletes.
 * With --check, the exit code reports whether both the shim and the Desktop start script exist. In
 * the dialog, each button either starts the command or shows a message box and leaves the dialog
 * open.
 */
using System.IO;
using Xunit;

public class LauncherTests {
    const string Title = "Desktop Commander";
    /// <summary>
    /// Vertical pixel offsets inside the launcher window that Run.Click aims at, always at x 205.
    /// </summary>
    const int CurrentButton = 70, SwitchButton = 116;

    [Fact]
    public void CheckNeedsTheShimAndTheStartScript() {
        using (Run run = new Run()) {
            run.WriteFile(run.Shim, "");
            // Shim alone gives 1, both files give 0, and deleting the shim gives 1 again.
            Assert.Equal(1, run.Start(Run.Launcher, "--check").Exit());
            run.WriteFile(Path.Combine(run.Desktop, Run.StartScript), "");
            Assert.Equal(0, run.Start(Run.Launcher, "--check").Exit());
            File.Delete(run.Shim);
            Assert.Equal(1, run.Start(Run.Launcher, "--check").Exit());
            Assert.Empty(run.Output);
        }
    }

    [Fact]
    public void StartWithCurrentAccountNeedsTheStartScript() {
        using (Run run = new Run().Start(Run.Launcher)) {
            // Return presses the default button; with no start script: its message, nothing started, the dialog stays.
            string form = run.Window(Title);
            // The dialog stays open, so the message box is found as a second window with the same
            // title, excluding form.
            Run.Key(form, "Return", closes: false);
            Run.Key(run.Window(Title, form), "Return");
            string startScript = Path.Combine(run.Desktop, Run.StartScript);
            run.WriteFile(startScript, "");
            Run.Click(form, CurrentButton);
            Assert.Equal(0, run.Exit());
            Assert.Equal(new[] { "/d", "/k", "call", startScript }, run.Output);
        }
    }

    [Fact]
    public void SignInWithAnotherAccountLogsOutFirst() {
        using (Run run = new Run().Start(Run.Launcher)) {
            string startScript = Path.Combine(run.Desktop, Run.StartScript);
            run.WriteFile(startScript, "");
            string form = run.Window(Title);
            Run.Click(form, SwitchButton);
            // Escape cancels the confirmation, so the second click reopens it unchanged.
            Run.Key(run.Window("Switch account"), "Escape");
            Run.Click(form, SwitchButton);
            Run.Key(run.Window("Switch account"), "Return");
            // Missing shim: its message, nothing started, the dialog stays.
            Run.Key(run.Window(Title, form), "Return");
            run.WriteFile(run.Shim, "");
            Run.Click(form, SwitchButton);
            Run.Key(run.Window("Switch account"), "Return");
            Assert.Equal(0, run.Exit());
            // The path is built with backslashes so it matches the text the launcher passes, which
            // run.Shim would not.
            string cli = Path.Combine(run.LocalAppData, "Programs\\nodejs\\desktop-commander.cmd");
            // Logout runs first, and && starts the script only if the logout succeeds.
            Assert.Equal(new[] { "/d", "/k", "call", cli, "remote", "--logout", "&&", "call", startScript }, run.Output);
        }
    }
}
