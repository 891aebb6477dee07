/*
 * Shows a small fixed dialog offering two ways to start the desktop launcher script. With a single
 * "--check" argument it shows no window and only reports, through the exit code, whether both the
 * CLI script and the desktop script exist. Either button calls Launch, which checks the needed
 * files, builds a cmd.exe command line and closes the dialog once the process starts. The switch
 * path first runs the CLI's remote logout, chained so that the desktop script runs only if the
 * logout succeeds.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class Launcher {
    [STAThread]
    private static void Main(string[] args) {
        string cli = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\nodejs\\desktop-commander.cmd");
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string original = Path.Combine(desktop, "Start Desktop Commander.cmd");
        // Exit code 0 means both files exist and 1 means at least one is absent.
        if (args.Length == 1 && args[0] == "--check") { Environment.ExitCode = File.Exists(cli) && File.Exists(original) ? 0 : 1; return; }
        Form form = new Form { Text = "Desktop Commander", ClientSize = new Size(410, 158), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false };
        Label prompt = new Label { Text = "Choose how to start Desktop Commander.", AutoSize = true, Location = new Point(20, 19) };
        Button currentButton = new Button { Text = "Start with current account", Location = new Point(20, 52), Size = new Size(370, 36) };
        Button switchButton = new Button { Text = "Sign in with another account", Location = new Point(20, 98), Size = new Size(370, 36) };
        // Passing null for cli makes Launch skip the logout step.
        currentButton.Click += (object sender, EventArgs eventArgs) => Launch(form, original, null);
        // Choosing Cancel leaves the dialog open and runs nothing.
        switchButton.Click += (object sender, EventArgs eventArgs) => { if (MessageBox.Show(form, "Close any running Desktop Commander console first. Switching clears the saved sign-in on this PC and may disconnect remote access. Continue, then choose your other account in the browser.", "Switch account", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK) Launch(form, original, cli); };
        form.Controls.AddRange(new Control[] { prompt, currentButton, switchButton });
        form.AcceptButton = currentButton;
        Application.EnableVisualStyles();
        Application.Run(form);
    }

    /// <summary>
    /// Any exception, including the missing-file throws below, is shown in a message box and the
    /// form stays open, so the user can retry.
    /// </summary>
    private static void Launch(Form form, string original, string cli) {
        try {
            if (!File.Exists(original)) throw new FileNotFoundException("The original desktop launcher is missing.", original);
            if (cli != null && !File.Exists(cli)) throw new FileNotFoundException("The Desktop Commander CLI is missing.", cli);
            string command = "call \"" + original + "\"";
            // With "&&", the desktop script runs only if the logout call ends with exit code zero.
            if (cli != null) command = "call \"" + cli + "\" remote --logout && " + command;
            // The /d switch skips cmd AutoRun commands, and /k keeps the console open after the
            // scripts finish.
            Process.Start(new ProcessStartInfo("cmd.exe", "/d /k " + command) { UseShellExecute = true });
            form.Close();
        } catch (Exception ex) { MessageBox.Show(form, ex.Message, "Desktop Commander"); }
    }
}
