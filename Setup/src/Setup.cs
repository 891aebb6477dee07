/*
 * Installs two embedded files on the Desktop and, when it is missing, a command shim under the
 * local application data Programs folder that runs an embedded, zipped Node runtime. Main either
 * prints SHA-256 hashes of the two embedded files for /verify, or asks the user, runs EnsureCli
 * and then Install, and reports the outcome in message boxes. Each install step builds its files
 * in a uniquely named staging location and moves them into place, then removes the staging
 * location.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

static class Setup {
  const string Title = "Desktop Commander Launcher Setup";
  const string Launcher = "Desktop Commander Launcher.exe";
  const string StartScript = "Start Desktop Commander.cmd";

  [STAThread]
  static int Main(string[] args) {
    // Exit codes are 0 after /verify or a finished install, 2 when the user cancels, and 1 when
    // any exception is caught and its message shown.
    try {
      if (args.Length == 1 && args[0] == "/verify") {
        Console.WriteLine(Hash(Launcher));
        Console.WriteLine(Hash(StartScript));
        return 0;
      }
      string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      if (!Directory.Exists(desktop)) throw new DirectoryNotFoundException("Windows could not locate your Desktop folder.");
      if (MessageBox.Show("Install or update Desktop Commander Launcher and its companion script on your Desktop?", Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 2;
      EnsureCli(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
      Install(desktop);
      MessageBox.Show("Desktop Commander Launcher is installed on your Desktop.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
      return 0;
    } catch (Exception error) {
      MessageBox.Show(error.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }

  static void EnsureCli(string localAppData) {
    string programs = Path.Combine(localAppData, "Programs");
    string shimFolder = Path.Combine(programs, "nodejs");
    string command = Path.Combine(shimFolder, "desktop-commander.cmd");
    // Only the shim file is checked, so an existing shim skips everything, even when the runtime
    // folder is absent.
    if (File.Exists(command)) return;
    if (!Environment.Is64BitOperatingSystem) throw new PlatformNotSupportedException("This installer requires 64-bit Windows.");
    Directory.CreateDirectory(shimFolder);
    string runtime = Path.Combine(programs, "DesktopCommanderLauncherRuntime-0.2.52");
    // Extracting into a uniquely suffixed sibling and then moving it means a partial extraction
    // never sits at the runtime path.
    string staging = runtime + "." + Guid.NewGuid().ToString("N");
    string temporaryCommand = Path.Combine(shimFolder, Guid.NewGuid().ToString("N") + ".tmp");
    try {
      if (!Directory.Exists(runtime)) {
        using (Stream stream = Open("runtime.zip"))
        using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read)) archive.ExtractToDirectory(staging);
        try {
          Directory.Move(staging, runtime);
        } catch (IOException) {
          // A concurrent run may have moved its copy in first, so an IOException is tolerated only
          // if the runtime folder now exists.
          if (!Directory.Exists(runtime)) throw;
        }
      }
      string entry = "node_modules\\@wonderwhy-er\\desktop-commander\\dist\\index.js";
      if (!File.Exists(Path.Combine(runtime, "node.exe")) || !File.Exists(Path.Combine(runtime, entry))) throw new IOException("The bundled Desktop Commander runtime is incomplete at " + runtime);
      // %~dp0 expands to the shim's own folder, so "..\" reaches Programs regardless of the
      // current directory, and %* forwards all arguments to the script.
      string relative = "%~dp0..\\DesktopCommanderLauncherRuntime-0.2.52\\";
      File.WriteAllText(temporaryCommand, "@echo off\r\n\"" + relative + "node.exe\" \"" + relative + entry + "\" %*\r\n");
      try {
        File.Move(temporaryCommand, command);
      } catch (IOException) {
        if (!File.Exists(command)) throw;
      }
    } finally {
      // After success the staging folder and temporary file were already moved away, so this
      // cleanup matters only on failure and ignores delete errors.
      if (Directory.Exists(staging)) {
        try { Directory.Delete(staging, true); } catch (IOException) {} catch (UnauthorizedAccessException) {}
      }
      try { File.Delete(temporaryCommand); } catch (IOException) {} catch (UnauthorizedAccessException) {}
    }
  }

  static Stream Open(string name) {
    Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    if (source == null) throw new InvalidDataException("Setup is missing " + name);
    return source;
  }

  static string Hash(string name) {
    using (Stream source = Open(name))
    using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "").ToLowerInvariant();
  }

  static void Install(string desktop) {
    string staging = Path.Combine(desktop, ".dc-setup-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(staging);
    string[] assets = { StartScript, Launcher };
    // Records per asset whether it reached the Desktop and whether it overwrote a file, which
    // tells the rollback to restore or delete.
    bool[] installed = new bool[assets.Length], replaced = new bool[assets.Length];
    bool recoveryNeeded = false;
    try {
      foreach (string asset in assets) using (Stream source = Open(asset)) using (FileStream destination = File.Create(Path.Combine(staging, asset))) source.CopyTo(destination);
      for (int index = 0; index < assets.Length; index++) {
        string target = Path.Combine(desktop, assets[index]);
        string candidate = Path.Combine(staging, assets[index]);
        replaced[index] = File.Exists(target);
        // The previous Desktop file is kept as a .bak inside staging for the rollback.
        if (replaced[index]) File.Replace(candidate, target, candidate + ".bak");
        else File.Move(candidate, target);
        installed[index] = true;
      }
    } catch {
      try {
        // Undoes in reverse order: replaced files get their backup back, newly moved files are
        // deleted.
        for (int index = assets.Length - 1; index >= 0; index--) {
          if (!installed[index]) continue;
          string target = Path.Combine(desktop, assets[index]);
          if (replaced[index]) File.Replace(Path.Combine(staging, assets[index]) + ".bak", target, null);
          else File.Delete(target);
        }
      } catch (Exception recovery) {
        // Skips the staging cleanup so the .bak files remain for manual recovery.
        recoveryNeeded = true;
        throw new IOException("Setup could not restore all files. Recovery files are in " + staging, recovery);
      }
      throw;
    } finally {
      if (!recoveryNeeded) {
        try { Directory.Delete(staging, true); } catch (IOException) {} catch (UnauthorizedAccessException) {}
      }
    }
  }
}
