/*
 * Each test runs the uninstaller under mono from an install folder prepared by the constructor.
 * That folder holds the uninstaller, the icon and a running sleep copy, alongside desktop and
 * working-folder shortcut files and a registry key whose only value is InstallLocation. One test
 * passes /quiet; the other drives the window with xdotool. AssertUninstalled checks that the
 * process has ended, the folder is gone, both shortcuts are deleted and the key is removed.
 * Dispose kills both processes before the base cleanup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The uninstaller runs as its own process from a temporary install folder laid out as the setup
// lays it out: it deletes the folder it runs from.
public class UninstallTests : InstallerTest
{
    private readonly string startMenuShortcut;
    private readonly Process node;
    private Process uninstaller;

    public UninstallTests()
    {
        // A process running from installDir that the uninstaller is expected to end.
        node = StartNative("sleep-copy");
        CopyFromSetup("Melridor BankSync Uninstall.exe");
        CopyFromSetup("melridor-banksync.ico");
        Directory.CreateDirectory(Path.GetDirectoryName(desktopShortcut));
        // This is in tempDir, which is the working folder the base class set.
        startMenuShortcut = Path.Combine(tempDir, "Melridor BankSync.lnk");
        File.WriteAllText(desktopShortcut, "shortcut");
        File.WriteAllText(startMenuShortcut, "shortcut");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("InstallLocation", installDir);
        }
    }

    public override void Dispose()
    {
        Kill(node);
        // This is null if the test failed before the uninstaller was started.
        if (uninstaller != null) Kill(uninstaller);
        base.Dispose();
    }

    [Fact]
    public void QuietUninstallRemovesEverythingWithNoWindow()
    {
        StartUninstaller("/quiet");
        // Allows up to 20 s for the uninstaller to exit.
        Assert.True(uninstaller.WaitForExit(20000));
        AssertUninstalled();
    }

    [Fact]
    public void UninstallWindowRemovesEverythingAndLeavesTheFolderUntilClose()
    {
        StartUninstaller("");
        // --sync blocks until a window with exactly this title exists; if several match, the first
        // id is used.
        string window = XDoTool("search --sync --name \"^Uninstall Melridor BankSync$\"").Split('\n')[0];
        // The click position is relative to the window, so a change in the window layout breaks
        // this test.
        XDoTool("mousemove --window " + window + " 86 168 click 1");
        Assert.True(node.WaitForExit(10000));
        // The cleanup script starts only when the window closes, so the folder outlasts its 2 s wait.
        Thread.Sleep(3000);
        Assert.True(Directory.Exists(installDir));
        // The uninstaller is still open, waiting for the user.
        Assert.False(uninstaller.HasExited);
        // Cancel has become Close.
        XDoTool("mousemove --window " + window + " 210 168 click 1");
        Assert.True(uninstaller.WaitForExit(10000));
        AssertUninstalled();
    }

    private void StartUninstaller(string arguments)
    {
        // The executable path contains spaces, so it is quoted for mono.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(installDir, "Melridor BankSync Uninstall.exe") + "\" " + arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = tempDir
        };
        // stubs/ holds the stand-in cmd.exe that runs the cleanup script.
        start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(setupDir, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");
        // Kept in a field so Dispose can kill it if a test fails.
        uninstaller = Process.Start(start);
    }

    private void AssertUninstalled()
    {
        Assert.True(node.WaitForExit(10000));
        // Polled, because the folder is removed after a delay rather than at once.
        Assert.True(WaitFor(() => !Directory.Exists(installDir)));
        Assert.False(File.Exists(desktopShortcut));
        Assert.False(File.Exists(startMenuShortcut));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
    }

    private static string XDoTool(string arguments)
    {
        Process process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        // Output is read to the end before waiting, so a full pipe cannot block xdotool.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }
}
