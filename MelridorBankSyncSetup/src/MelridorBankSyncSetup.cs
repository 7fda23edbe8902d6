/*
 * A Windows Forms setup wizard that copies a fixed set of program files from the folder the setup
 * executable runs from into a per-user folder under local application data. It then adds desktop
 * and Start menu shortcuts and a per-user uninstall registry entry. The install button stays
 * disabled until the accept box is ticked. Install then reads customer data files into memory,
 * stops running copies of the connector, overwrites the program files with retries, writes the
 * customer files back and registers the uninstaller. Processes are killed only when the pid file
 * names them or when their executable lies inside the install folder. All work runs on the UI
 * thread, so the window is blocked during sleeps and kill waits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

public class MelridorBankSyncSetup : Form
{
    private const string AppVersion = "1.0.4";
    private const string ReleaseDate = "30-Jun-2026";
    /// <summary>
    /// Folder of the running setup executable; every copied file and the optional window icon are
    /// read from here, so the payload must sit beside setup.
    /// </summary>
    private readonly string sourceDir;
    /// <summary>
    /// Per-user target folder; it is also the path prefix that decides which processes count as
    /// installed, and the working directory of both shortcuts.
    /// </summary>
    private readonly string installDir;
    private Label statusLabel;
    private Button installButton;
    private Button launchButton;
    private CheckBox acceptBox;

    /// <summary>
    /// Windows Forms and the WScript.Shell COM object used in CreateShortcut both need a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MelridorBankSyncSetup());
    }

    public MelridorBankSyncSetup()
    {
        sourceDir = AppDomain.CurrentDomain.BaseDirectory;
        installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melridor BankSync");
        BuildUi();
    }

    private void BuildUi()
    {
        Text = "Melridor BankSync Setup v" + AppVersion;
        string iconPath = Path.Combine(sourceDir, "melridor-banksync.ico");
        // The icon is optional; if the file is absent the form keeps the default icon.
        if (File.Exists(iconPath)) Icon = new Icon(iconPath);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(680, 560);
        MinimumSize = new Size(680, 560);
        BackColor = Color.FromArgb(244, 247, 249);
        Font = new Font("Segoe UI", 10);

        Label title = new Label {
            Text = "Melridor BankSync Setup v" + AppVersion,
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
            Location = new Point(24, 24),
            Size = new Size(500, 34)
        };
        Controls.Add(title);

        Label sub = new Label {
            Text = "Release date: " + ReleaseDate + " | Installs Melridor BankSync Connector for the current Windows user.",
            ForeColor = Color.FromArgb(102, 117, 130),
            Location = new Point(26, 68),
            Size = new Size(610, 28)
        };
        Controls.Add(sub);

        TextBox license = new TextBox {
            Location = new Point(24, 104),
            Size = new Size(616, 210),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Text = LicenseText(),
            BackColor = Color.White
        };
        Controls.Add(license);

        acceptBox = new CheckBox {
            Text = "I accept the license, usage agreement, and copyright terms.",
            Location = new Point(26, 324),
            Size = new Size(590, 28)
        };
        Controls.Add(acceptBox);

        Panel card = new Panel {
            Location = new Point(24, 366),
            Size = new Size(616, 118),
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        Controls.Add(card);

        statusLabel = new Label {
            Text = "Install location: " + installDir,
            Location = new Point(18, 18),
            Size = new Size(570, 42),
            ForeColor = Color.FromArgb(102, 117, 130)
        };
        card.Controls.Add(statusLabel);

        installButton = new Button {
            Text = "Install / Update",
            Location = new Point(18, 70),
            Size = new Size(140, 34),
            Enabled = false
        };
        // Enabled only if the install folder already exists when setup opens; Launch itself checks
        // for the executable and does nothing if it is missing.
        launchButton = new Button {
            Text = "Launch App",
            Location = new Point(172, 70),
            Size = new Size(120, 34),
            Enabled = Directory.Exists(installDir)
        };
        card.Controls.Add(installButton);
        card.Controls.Add(launchButton);

        Label support = new Label {
            Text = "Support: support@banksync.example | +91 9000000000",
            ForeColor = Color.FromArgb(31, 78, 121),
            Location = new Point(28, 502),
            Size = new Size(480, 24)
        };
        Controls.Add(support);

        // Unticking the box disables the install button again, so every install needs the box
        // ticked at click time.
        acceptBox.CheckedChanged += (sender, args) => installButton.Enabled = acceptBox.Checked;
        installButton.Click += (sender, args) => Install();
        launchButton.Click += (sender, args) => Launch();
    }

    private void Install()
    {
        try
        {
            Directory.CreateDirectory(installDir);
            // Customer files are captured before any process is stopped or file copied. They are
            // written back after all copies succeed, but only if no earlier step threw.
            Dictionary<string, string[]> preserved = PreserveCustomerFiles();
            statusLabel.Text = "Closing existing Melridor BankSync before update...";
            statusLabel.ForeColor = Color.FromArgb(102, 117, 130);
            // Forces an immediate repaint, because the UI thread is about to block in sleeps and
            // kill waits and would not paint otherwise.
            statusLabel.Refresh();
            // Stopping first releases locks on the connector executable and node.exe so the
            // overwrites below can succeed.
            StopRunningMelridorBankSync();
            // A missing or still-locked file throws here; files already copied stay in place, and
            // the restore, shortcuts and registry steps are skipped.
            CopyRequired("Melridor BankSync Connector.exe");
            CopyRequired("logo.png");
            CopyRequired("melridor-banksync.ico");
            CopyRequired("tally-local-connector.js");
            CopyRequired("tally-bank-statement-converter.html");
            CopyRequired("node.exe");
            CopyRequired("Melridor BankSync Uninstall.exe");
            RestoreCustomerFiles(preserved);
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Melridor BankSync.lnk"), Path.Combine(installDir, "Melridor BankSync Connector.exe"));
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Melridor BankSync.lnk"), Path.Combine(installDir, "Melridor BankSync Connector.exe"));
            RegisterUninstaller();
            statusLabel.Text = "Installed successfully at: " + installDir;
            statusLabel.ForeColor = Color.FromArgb(15, 118, 110);
            launchButton.Enabled = true;
            // Launch starts a separate process, so Close can end the setup message loop without
            // stopping the app.
            Launch();
            Close();
        }
        catch (Exception ex)
        {
            // On failure the window stays open with the message in red, and the user can press the
            // install button again.
            statusLabel.Text = "Setup failed: " + ex.Message;
            statusLabel.ForeColor = Color.FromArgb(180, 35, 24);
        }
    }

    /// <summary>
    /// Maps each existing, readable customer file name to its lines. A file that cannot be read is
    /// skipped and is therefore not restored. The case-insensitive comparer matches Windows file
    /// name rules.
    /// </summary>
    private Dictionary<string, string[]> PreserveCustomerFiles()
    {
        Dictionary<string, string[]> preserved = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (string fileName in CustomerDataFiles())
        {
            try
            {
                string path = Path.Combine(installDir, fileName);
                if (File.Exists(path)) preserved[fileName] = File.ReadAllLines(path);
            }
            catch { }
        }
        return preserved;
    }

    /// <summary>
    /// WriteAllLines rewrites each file with the platform newline and a trailing newline, so bytes
    /// may differ from the original even when the lines match. A write failure is ignored per file.
    /// </summary>
    private void RestoreCustomerFiles(Dictionary<string, string[]> preserved)
    {
        foreach (KeyValuePair<string, string[]> item in preserved)
        {
            try
            {
                string path = Path.Combine(installDir, item.Key);
                File.WriteAllLines(path, item.Value);
            }
            catch { }
        }
    }

    private string[] CustomerDataFiles()
    {
        return new string[] {
            "connector-settings.txt",
            "connector-tally-history.txt",
            "connector-registration.txt",
            "connector-activation.txt",
            "connector-log.txt",
            "connector-error-log.txt"
        };
    }

    /// <summary>
    /// Checks the source first, so a missing payload file fails at once without any retries or
    /// process kills.
    /// </summary>
    private void CopyRequired(string fileName)
    {
        string from = Path.Combine(sourceDir, fileName);
        if (!File.Exists(from)) throw new FileNotFoundException(fileName + " is missing from setup folder.");
        string to = Path.Combine(installDir, fileName);
        Exception lastError = null;
        // There are up to 8 attempts. Each failure stops running copies again and waits at least 1
        // s in total (500 ms here plus 500 ms in StopRunningMelridorBankSync), so a file that
        // stays locked fails after about 8 s plus any kill waits.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                // Overwrites the existing file; a target still held open by a process raises one
                // of the two exceptions below.
                File.Copy(from, to, true);
                return;
            }
            catch (IOException ex)
            {
                lastError = ex;
                StopRunningMelridorBankSync();
                Thread.Sleep(500);
            }
            catch (UnauthorizedAccessException ex)
            {
                lastError = ex;
                StopRunningMelridorBankSync();
                Thread.Sleep(500);
            }
        }
        // After eight failed attempts this rethrows the last exception, so the message Install
        // shows comes from the final try.
        throw lastError ?? new IOException("Could not copy " + fileName + ".");
    }

    /// <summary>
    /// The pid file goes first because it may name a process by id. The by-name passes below then
    /// catch copies that the pid file misses. The closing sleep gives Windows time to release file
    /// handles after the kills.
    /// </summary>
    private void StopRunningMelridorBankSync()
    {
        StopConnectorPidFile();
        StopInstalledProcesses("Melridor BankSync Connector");
        StopInstalledProcesses("node");
        Thread.Sleep(500);
    }

    /// <summary>
    /// Reads a process id as text, for example "4120" followed by a newline trims and parses to
    /// 4120. Content that does not parse skips the kill but the file is still deleted. Any error,
    /// such as a locked file, is ignored.
    /// </summary>
    private void StopConnectorPidFile()
    {
        try
        {
            string pidPath = Path.Combine(installDir, "connector.pid");
            if (!File.Exists(pidPath)) return;
            int pid;
            if (int.TryParse(File.ReadAllText(pidPath).Trim(), out pid))
            {
                KillProcess(pid);
            }
            File.Delete(pidPath);
        }
        catch { }
    }

    /// <summary>
    /// GetProcessesByName takes the name without ".exe", so "node" matches every node.exe on the
    /// machine; IsInstalledProcess narrows that to copies inside the install folder.
    /// </summary>
    private void StopInstalledProcesses(string processName)
    {
        foreach (Process process in Process.GetProcessesByName(processName))
        {
            try
            {
                // Skips the setup process itself in case its name matches.
                if (process.Id == Process.GetCurrentProcess().Id) continue;
                if (!IsInstalledProcess(process)) continue;
                process.Kill();
                // Waits at most 3 s per process before moving on.
                process.WaitForExit(3000);
            }
            catch { }
        }
    }

    /// <summary>
    /// MainModule can throw for processes of other users or of a different bitness; such processes
    /// return false and are left running.
    /// </summary>
    private bool IsInstalledProcess(Process process)
    {
        try
        {
            string processPath = process.MainModule.FileName;
            // Appending the separator keeps a sibling folder whose name merely starts with the
            // same text from counting as the install folder.
            return !string.IsNullOrWhiteSpace(processPath) && processPath.StartsWith(installDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Kills whatever process has this id, without a path check; GetProcessById throws when no such
    /// process exists, and that is ignored.
    /// </summary>
    private void KillProcess(int pid)
    {
        try
        {
            Process process = Process.GetProcessById(pid);
            process.Kill();
            process.WaitForExit(3000);
        }
        catch { }
    }

    private void Launch()
    {
        string exe = Path.Combine(installDir, "Melridor BankSync Connector.exe");
        // UseShellExecute starts the executable through the shell, the same way as double-clicking
        // it.
        if (File.Exists(exe)) Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true });
    }

    /// <summary>
    /// Uses late-bound COM through WScript.Shell; Save overwrites an existing shortcut. COM errors
    /// propagate to the catch in Install.
    /// </summary>
    private void CreateShortcut(string shortcutPath, string targetPath)
    {
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = installDir;
        shortcut.Description = "Melridor BankSync Connector";
        shortcut.Save();
    }

    /// <summary>
    /// Writing under the current user hive needs no administrator rights. CreateSubKey opens the
    /// key if it exists, so each install overwrites the previous values.
    /// </summary>
    private void RegisterUninstaller()
    {
        string exe = Path.Combine(installDir, "Melridor BankSync Connector.exe");
        string uninstaller = Path.Combine(installDir, "Melridor BankSync Uninstall.exe");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Melridor BankSync"))
        {
            key.SetValue("DisplayName", "Melridor BankSync");
            key.SetValue("DisplayVersion", AppVersion);
            key.SetValue("Publisher", "Melridor Infosolutions");
            key.SetValue("ReleaseType", "Stable");
            key.SetValue("Comments", "Release date: " + ReleaseDate);
            key.SetValue("InstallLocation", installDir);
            key.SetValue("DisplayIcon", exe);
            // The path is quoted because it contains spaces; the quiet form appends a switch after
            // the quotes.
            key.SetValue("UninstallString", "\"" + uninstaller + "\"");
            key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /quiet");
            key.SetValue("URLInfoAbout", "https://banksync.example");
            key.SetValue("HelpLink", "mailto:support@banksync.example");
            // These two flags tell the Windows apps list to offer only uninstall for this entry.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            key.SetValue("EstimatedSize", EstimateInstallSizeKb(), RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// Sums every file under the install folder recursively, including restored customer files,
    /// then converts to whole kilobytes with a minimum of 1. For example, 2,500,000 bytes / 1024
    /// gives 2441, and an empty folder gives 1.
    /// </summary>
    private int EstimateInstallSizeKb()
    {
        long bytes = 0;
        foreach (string file in Directory.GetFiles(installDir, "*", SearchOption.AllDirectories))
        {
            bytes += new FileInfo(file).Length;
        }
        return (int)Math.Max(1, bytes / 1024);
    }

    private string LicenseText()
    {
        // The version and release date are inserted from the constants, so the license text
        // matches the title bar and the registry entry.
        return "MELRIDOR BANKSYNC SOFTWARE LICENSE AND USAGE AGREEMENT\n\nCopyright (c) Melridor Infosolutions. All rights reserved.\n\nProduct: Melridor BankSync\nPurpose: Import Bank Statements into Tally in Seconds.\nVersion: " + AppVersion + "\nRelease Date: " + ReleaseDate + "\n\n1. This software is licensed, not sold.\n2. The license is issued customer-wise and machine-wise.\n3. A valid license key is required to activate the connector.\n4. The software is intended for use with TallyPrime on a local PC or VPS where TallyPrime is accessible.\n5. Bank statement files are processed locally by the application/connector workflow. The setup package does not upload bank statement files to Melridor servers.\n6. The customer is responsible for verifying imported vouchers in TallyPrime before final accounting use.\n7. Unauthorized copying, resale, reverse engineering, or redistribution is not permitted.\n8. Melridor Infosolutions may provide support by email or phone for installation, connector setup, and import workflow.\n9. This software is provided for business productivity use. Melridor Infosolutions is not responsible for accounting errors caused by incorrect statement files, incorrect ledger selection, wrong Tally company, or manual changes by users.\n\nSupport:\nEmail: support@banksync.example\nCall: +91 9000000000";
    }
}
