/*
 * Sets up and tears down a private environment for each installer test. The constructor makes a
 * fresh temp folder, points XDG_DATA_HOME, XDG_DESKTOP_DIR and the working directory into it, and
 * derives installDir and desktopShortcut from those paths. Dispose kills any connector named in
 * connector.pid, removes the uninstall key, restores the working directory and deletes the temp
 * folder. Parallel runs are disabled because every test changes the same process-wide environment
 * variables, current directory and registry key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets its own temporary install folder, desktop and start menu ("" under Mono, so the
// working folder), and leaves no registry key behind.
public abstract class InstallerTest : IDisposable
{
    protected const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Melridor BankSync";
    // The test's output folder is the setup folder: it holds the setup and all that it copies.
    protected readonly string setupDir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
    /// folder.
    /// </summary>
    protected readonly string tempDir = Path.Combine(Path.GetTempPath(), "melridor-test-" + Guid.NewGuid().ToString("N"));
    protected readonly string installDir;
    protected readonly string desktopShortcut;
    private readonly string oldDirectory = Environment.CurrentDirectory;

    protected InstallerTest()
    {
        Directory.CreateDirectory(tempDir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(tempDir, "data"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(tempDir, "desktop"));
        Environment.CurrentDirectory = tempDir;
        installDir = Path.Combine(tempDir, "data", "Melridor BankSync");
        desktopShortcut = Path.Combine(tempDir, "desktop", "Melridor BankSync.lnk");
        // Passing false means a missing key raises no exception, so a clean machine passes this
        // step.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
    }

    public virtual void Dispose()
    {
        // The connector is stopped before its folder is deleted, so no test leaves it running.
        KillPid(ConnectorPid());
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        Environment.CurrentDirectory = oldDirectory;
        if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
    }

    protected int ConnectorPid()
    {
        string pidPath = Path.Combine(installDir, "connector.pid");
        int pid;
        // Returns 0 when the file is absent or its trimmed text is not an integer; KillPid treats
        // 0 as "no connector".
        return File.Exists(pidPath) && int.TryParse(File.ReadAllText(pidPath).Trim(), out pid) ? pid : 0;
    }

    protected string CopyFromSetup(string name)
    {
        Directory.CreateDirectory(installDir);
        string path = Path.Combine(installDir, name);
        // File.Copy without overwrite throws if the file already exists, so each name can be
        // copied only once per test.
        File.Copy(Path.Combine(setupDir, name), path);
        return path;
    }

    // A native program (a copy of /bin/sleep) started from the install folder under the given name.
    protected Process StartNative(string name)
    {
        Directory.CreateDirectory(installDir);
        string path = Path.Combine(installDir, name);
        // This needs /bin/sleep, so it only runs on Unix. The argument "60" keeps the process
        // alive for a minute unless it is killed.
        File.Copy("/bin/sleep", path);
        return Process.Start(new ProcessStartInfo(path, "60") { UseShellExecute = false });
    }

    protected static void Kill(Process process)
    {
        try
        {
            // The process can exit between HasExited and Kill; the InvalidOperationException from
            // that race is ignored.
            if (!process.HasExited) process.Kill();
        }
        catch (InvalidOperationException) { }
    }

    protected static void KillPid(int pid)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, for example
            // when the connector has already been stopped.
            if (pid != 0) Kill(Process.GetProcessById(pid));
        }
        catch (ArgumentException) { }
    }

    protected static bool WaitFor(Func<bool> condition)
    {
        // Checks up to 100 times, 100 ms apart, so about 10 s. The result comes from one more
        // call, so a condition that turns true after the last check still passes.
        for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        return condition();
    }
}
