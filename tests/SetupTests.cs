/*
 * Runs Setup.exe under mono and checks the files it leaves in the temporary home and its exit
 * code: 0 after an install, 1 on failure, 2 on cancel. /verify prints one SHA-256 line per
 * embedded file, for the built launcher and the start script source. Install answers the
 * confirmation and the result box, and AssertDesktopHoldsTheBuiltFiles then requires Desktop to
 * hold exactly those two files, byte for byte. Tests run one at a time and share no state beyond
 * the built files.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

public class SetupTests {
    const string Title = "Desktop Commander Launcher Setup";
    /// <summary>
    /// Root is four directories above Bin, the repository root holding Setup/src.
    /// </summary>
    static readonly string StartScriptSource = Path.Combine(Run.Root, "Setup", "src", Run.StartScript);
    static readonly string BuiltLauncher = Path.Combine(Run.Bin, Run.Launcher);

    [Fact]
    public void VerifyPrintsTheHashesOfTheEmbeddedFiles() {
        using (Run run = new Run().Start("Setup.exe", "/verify"))
        using (SHA256 sha = SHA256.Create()) {
            Assert.Equal(0, run.Exit());
            // Lowercase hex, two characters per byte, so each expected line is 64 characters: the
            // launcher first, then the start script.
            string[] expected = new[] { BuiltLauncher, StartScriptSource }.Select(file => string.Concat(sha.ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("x2")))).ToArray();
            Assert.Equal(expected, run.Output);
        }
    }

    // Answers OK to the confirmation and to the box that follows it.
    static int Install(Run run) {
        // Key waits until the confirmation closes, so the next window with this title is the
        // result box.
        Run.Key(run.Start("Setup.exe").Window(Title), "Return");
        Run.Key(run.Window(Title), "Return");
        return run.Exit();
    }

    static void AssertDesktopHoldsTheBuiltFiles(Run run) {
        Assert.Equal(File.ReadAllBytes(StartScriptSource), File.ReadAllBytes(Path.Combine(run.Desktop, Run.StartScript)));
        Assert.Equal(File.ReadAllBytes(BuiltLauncher), File.ReadAllBytes(Path.Combine(run.Desktop, Run.Launcher)));
        // Exactly two entries, so nothing else, such as a leftover temporary file, may remain on
        // Desktop.
        Assert.Equal(2, Directory.GetFileSystemEntries(run.Desktop).Length);
    }

    [Fact]
    public void InstallThenUpdate() {
        using (Run run = new Run()) {
            Assert.Equal(0, Install(run));
            AssertDesktopHoldsTheBuiltFiles(run);
            string runtime = Path.Combine(run.LocalAppData, "Programs", "DesktopCommanderLauncherRuntime-0.2.52");
            Assert.True(File.Exists(Path.Combine(runtime, "node.exe")));
            Assert.True(File.Exists(Path.Combine(runtime, "node_modules", "@wonderwhy-er", "desktop-commander", "dist", "index.js")));
            // %~dp0 is the shim's own folder, so
            // Programs\nodejs\..\DesktopCommanderLauncherRuntime-0.2.52\node.exe resolves to the
            // runtime checked above.
            Assert.Contains("\"%~dp0..\\DesktopCommanderLauncherRuntime-0.2.52\\node.exe\"", File.ReadAllText(run.Shim));
            // An update replaces the Desktop files and leaves an existing shim and the runtime alone.
            Directory.Delete(runtime, true);
            run.WriteFile(run.Shim, "existing shim");
            run.WriteFile(Path.Combine(run.Desktop, Run.StartScript), "old");
            run.WriteFile(Path.Combine(run.Desktop, Run.Launcher), "old");
            Assert.Equal(0, Install(run));
            AssertDesktopHoldsTheBuiltFiles(run);
            Assert.Equal("existing shim", File.ReadAllText(run.Shim));
            Assert.False(Directory.Exists(runtime));
        }
    }

    [Fact]
    public void CancelOrNoDesktopWritesNothing() {
        using (Run run = new Run()) {
            Run.Key(run.Start("Setup.exe").Window(Title), "Escape");
            Assert.Equal(2, run.Exit());
            // Cancelling leaves Home holding only the empty Desktop the Run constructor made.
            Assert.Equal(new[] { run.Desktop }, Directory.GetFileSystemEntries(run.Home));
            Assert.Empty(Directory.GetFileSystemEntries(run.Desktop));
        }
        // Without a Desktop, one Return to the confirmation leads to exit 1, and Home stays empty,
        // so nothing under .local is created either.
        using (Run run = new Run(desktop: false)) {
            Run.Key(run.Start("Setup.exe").Window(Title), "Return");
            Assert.Equal(1, run.Exit());
            Assert.Empty(Directory.GetFileSystemEntries(run.Home));
        }
    }

    [Fact]
    public void FailureOnTheLauncherRestoresTheStartScript() {
        using (Run run = new Run()) {
            string startScript = Path.Combine(run.Desktop, Run.StartScript);
            run.WriteFile(startScript, "old");
            // A directory where the launcher file goes makes that write fail, after the start
            // script has been replaced.
            Directory.CreateDirectory(Path.Combine(run.Desktop, Run.Launcher));
            Assert.Equal(1, Install(run));
            Assert.Equal("old", File.ReadAllText(startScript));
            Assert.True(Directory.Exists(Path.Combine(run.Desktop, Run.Launcher)));
            // Only the restored script and the blocking directory remain.
            Assert.Equal(2, Directory.GetFileSystemEntries(run.Desktop).Length);
        }
    }
}
