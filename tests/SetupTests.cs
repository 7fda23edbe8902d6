/*
 * Drives the MelridorBankSyncSetup form inside the test process. Each test shows the form, finds
 * controls by the start of their Text with a recursive search, and presses buttons with
 * PerformClick. Afterwards it checks the install folder, the uninstall registry key, the desktop
 * shortcut file and connector.pid at the paths the base class set up. Launch checks depend on the
 * connector writing connector.pid into installDir, which the tests poll with WaitFor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class SetupTests : InstallerTest
{
    /// <summary>
    /// These are all the files the install test expects in installDir; if any is absent from the
    /// setup folder, the failure message names it.
    /// </summary>
    private static readonly string[] Payload = {
        "Melridor BankSync Connector.exe", "logo.png", "melridor-banksync.ico", "tally-local-connector.js",
        "tally-bank-statement-converter.html", "node.exe", "Melridor BankSync Uninstall.exe"
    };

    [Fact]
    public void WindowShowsVersionLicenceAndLocationAndInstallWaitsForTheAcceptBox()
    {
        using (Form form = ShowSetup())
        {
            Assert.Equal("Melridor BankSync Setup v1.0.4", form.Text);
            Assert.NotNull(Find<Label>(form, "Release date: 30-Jun-2026"));
            Assert.NotNull(Find<TextBox>(form, "MELRIDOR BANKSYNC SOFTWARE LICENSE AND USAGE AGREEMENT"));
            Assert.Equal("Install location: " + installDir, Find<Label>(form, "Install location").Text);
            CheckBox accept = Find<CheckBox>(form, "I accept");
            Button install = Find<Button>(form, "Install / Update");
            // Install stays disabled until the accept box is ticked, and is disabled again when
            // the box is cleared.
            Assert.False(install.Enabled);
            accept.Checked = true;
            Assert.True(install.Enabled);
            accept.Checked = false;
            Assert.False(install.Enabled);
        }
    }

    [Fact]
    public void InstallCopiesRegistersWritesShortcutsLaunchesAndCloses()
    {
        Form form = ShowSetup();
        ClickInstall(form);
        // A successful install closes the form itself, which is why this test uses no using block.
        Assert.True(form.IsDisposed);
        foreach (string name in Payload) Assert.True(File.Exists(Path.Combine(installDir, name)), name);
        // The path contains spaces, so it is quoted; the quiet form adds " /quiet" after the
        // quoted path.
        string uninstaller = "\"" + Path.Combine(installDir, "Melridor BankSync Uninstall.exe") + "\"";
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            Assert.Equal("1.0.4", key.GetValue("DisplayVersion"));
            Assert.Equal(installDir, key.GetValue("InstallLocation"));
            Assert.Equal(uninstaller, key.GetValue("UninstallString"));
            Assert.Equal(uninstaller + " /quiet", key.GetValue("QuietUninstallString"));
            // The unboxing cast throws unless the value is stored as a DWORD, which GetValue
            // returns as an int.
            Assert.True((int)key.GetValue("EstimatedSize") >= 1);
        }
        // The shortcut is read as text lines in the "TargetPath=" form that WScriptShortcut.Save
        // writes.
        Assert.Contains("TargetPath=" + Path.Combine(installDir, "Melridor BankSync Connector.exe"), File.ReadAllLines(desktopShortcut));
        Assert.True(WaitFor(() => ConnectorPid() != 0));
    }

    [Fact]
    public void UpdateKeepsCustomerFilesAndStopsTheRunningConnectorAndNode()
    {
        // A running process named "node" in installDir; the update is expected to end it within 5
        // s.
        Process node = StartNative("node");
        string[] settings = { "tally-host=localhost", "tally-port=9000" };
        File.WriteAllLines(Path.Combine(installDir, "connector-settings.txt"), settings);
        File.WriteAllLines(Path.Combine(installDir, "connector-activation.txt"), new[] { "activated" });
        // The connector is started from installDir and writes its own pid file there.
        Process.Start(CopyFromSetup("Melridor BankSync Connector.exe"));
        Assert.True(WaitFor(() => ConnectorPid() != 0));
        // The old pid is kept so the relaunch after the update can be told apart from the process
        // that was stopped.
        int oldPid = ConnectorPid();
        try
        {
            ClickInstall(ShowSetup());
            Assert.True(node.WaitForExit(5000));
            // The old connector is stopped through its pid file; the launch after the update writes a new one.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(oldPid));
            Assert.True(WaitFor(() => ConnectorPid() != 0 && ConnectorPid() != oldPid));
            Assert.Equal(settings, File.ReadAllLines(Path.Combine(installDir, "connector-settings.txt")));
            Assert.Equal(new[] { "activated" }, File.ReadAllLines(Path.Combine(installDir, "connector-activation.txt")));
        }
        finally
        {
            // Both processes are killed even if an assertion failed first; Kill and KillPid ignore
            // processes that have already ended.
            Kill(node);
            KillPid(oldPid);
        }
    }

    [Fact]
    public void InstallFailsWithoutRegisteringWhenAPayloadFileIsMissing()
    {
        string node = Path.Combine(setupDir, "node.exe");
        // The setup folder is shared by all tests, so node.exe is renamed only for this test and
        // restored in finally.
        File.Move(node, node + ".away");
        try
        {
            using (Form form = ShowSetup())
            {
                ClickInstall(form);
                // On failure the form stays open and shows the error in a label.
                Assert.NotNull(Find<Label>(form, "Setup failed: node.exe is missing from setup folder."));
            }
        }
        finally
        {
            File.Move(node + ".away", node);
        }
        // This is checked after finally, so node.exe has already been restored even if this
        // assertion fails.
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
    }

    [Fact]
    public void LaunchAppStartsTheInstalledConnector()
    {
        // Only the connector is copied; Launch App must start it from installDir.
        CopyFromSetup("Melridor BankSync Connector.exe");
        using (Form form = ShowSetup())
        {
            Find<Button>(form, "Launch App").PerformClick();
        }
        Assert.True(WaitFor(() => ConnectorPid() != 0));
    }

    private static Form ShowSetup()
    {
        Form form = new MelridorBankSyncSetup();
        // PerformClick has no effect on a button that cannot be selected, so the form must be
        // shown, and Install must be enabled first.
        form.Show();
        return form;
    }

    private static void ClickInstall(Form form)
    {
        Find<CheckBox>(form, "I accept").Checked = true;
        Find<Button>(form, "Install / Update").PerformClick();
    }

    /// <summary>
    /// Searches depth-first in Controls order and returns the first match, or null if there is
    /// none. A prefix is enough: "Install location" matches the label whose text goes on with the
    /// path.
    /// </summary>
    private static T Find<T>(Control root, string textStart) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            if (child is T && child.Text.StartsWith(textStart)) return (T)child;
            T found = Find<T>(child, textStart);
            if (found != null) return found;
        }
        return null;
    }
}
