/*
 * Removes an installed program for the current user, either through a small window or, with a
 * /quiet argument, without showing it. Main builds the form, whose constructor reads the arguments
 * and the install folder. In quiet mode Main calls DoUninstall directly; otherwise the Uninstall
 * button calls it. DoUninstall kills programs running from the install folder, deletes two
 * shortcuts and an uninstall registry key, and hands folder removal to a temporary cmd script.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

public class MelridorBankSyncUninstall : Form {
  /// <summary>
  /// Has no trailing separator, so StopInstalledProcesses can append exactly one when matching
  /// paths.
  /// </summary>
  private readonly string installDir;
  private Label statusLabel;
  private Button uninstallButton;
  private Button cancelButton;
  private bool quiet;

  [STAThread]
  public static void Main(string[] args) {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);

    MelridorBankSyncUninstall form = new MelridorBankSyncUninstall(args);
    // The form is built but never shown here, so DoUninstall(false) starts the cleanup script
    // immediately.
    if (form.quiet) {
      form.DoUninstall(false);
      return;
    }

    Application.Run(form);
  }

  public MelridorBankSyncUninstall(string[] args) {
    // A null array gives false, and the match ignores case, so "/QUIET" also counts.
    quiet = args != null && Array.Exists(args, item => item.Equals("/quiet", StringComparison.OrdinalIgnoreCase));
    // For example, "C:\App\" becomes "C:\App", which is also the exact path the cleanup script
    // passes to rmdir.
    installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    BuildUi();
  }

  private void BuildUi() {
    Text = "Uninstall Melridor BankSync";
    string iconPath = Path.Combine(installDir, "melridor-banksync.ico");
    if (File.Exists(iconPath)) {
      Icon = new Icon(iconPath);
    }
    StartPosition = FormStartPosition.CenterScreen;
    Size = new Size(520, 260);
    MinimumSize = new Size(520, 260);
    BackColor = Color.FromArgb(244, 247, 249);
    Font = new Font("Segoe UI", 10F);

    Label title = new Label {
      Text = "Uninstall Melridor BankSync",
      Font = new Font("Segoe UI", 18F, FontStyle.Bold),
      Location = new Point(24, 24),
      Size = new Size(460, 34)
    };
    Controls.Add(title);

    statusLabel = new Label {
      Text = "This will remove Melridor BankSync program files. License and Tally host/port settings are kept for reinstall.",
      ForeColor = Color.FromArgb(102, 117, 130),
      Location = new Point(26, 78),
      Size = new Size(450, 52)
    };
    Controls.Add(statusLabel);

    uninstallButton = new Button {
      Text = "Uninstall",
      Location = new Point(26, 150),
      Size = new Size(120, 36)
    };
    cancelButton = new Button {
      Text = "Cancel",
      Location = new Point(160, 150),
      Size = new Size(100, 36)
    };
    Controls.Add(uninstallButton);
    Controls.Add(cancelButton);

    uninstallButton.Click += (sender, args) => DoUninstall(true);
    cancelButton.Click += (sender, args) => Close();
  }

  /// <summary>
  /// The showMessage flag decides two things: whether results are shown in statusLabel, and whether
  /// cleanup starts on close or immediately. Processes are stopped before anything else is removed.
  /// </summary>
  private void DoUninstall(bool showMessage) {
    try {
      StopInstalledProcesses();
      DeleteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Melridor BankSync.lnk"));
      DeleteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Melridor BankSync.lnk"));
      DeleteRegistry();

      // The folder holding this running executable cannot be deleted while it runs, so a temp
      // script, launched when the window closes (at once in quiet mode), waits 2 seconds for this
      // process to exit, removes installDir, then deletes itself via %~f0.
      string cleanupScript = Path.Combine(Path.GetTempPath(), "MelridorBankSyncRemove_" + Guid.NewGuid().ToString("N") + ".cmd");
      File.WriteAllText(cleanupScript,
        "@echo off\r\n" +
        "timeout /t 2 /nobreak >nul\r\n" +
        "rmdir /s /q \"" + installDir + "\"\r\n" +
        "del \"%~f0\"\r\n");
      ProcessStartInfo cleanup = new ProcessStartInfo {
        FileName = "cmd.exe",
        Arguments = "/c \"" + cleanupScript + "\"",
        WindowStyle = ProcessWindowStyle.Hidden,
        CreateNoWindow = true
      };

      if (showMessage) {
        // Deferring the start to FormClosed means the script's 2-second wait begins only once the
        // user closes the window.
        FormClosed += (sender, args) => Process.Start(cleanup);
        statusLabel.Text = "Melridor BankSync has been uninstalled.";
        statusLabel.ForeColor = Color.FromArgb(15, 118, 110);
        uninstallButton.Enabled = false;
        cancelButton.Text = "Close";
      } else {
        Process.Start(cleanup);
      }
    } catch (Exception ex) {
      if (showMessage) {
        statusLabel.Text = "Uninstall failed: " + ex.Message;
        statusLabel.ForeColor = Color.FromArgb(180, 35, 24);
      }
    }
  }

  /// <summary>
  /// Reading MainModule can throw for processes this one cannot inspect, and the empty catch skips
  /// those processes.
  /// </summary>
  private void StopInstalledProcesses() {
    foreach (Process process in Process.GetProcesses()) {
      try {
        string path = process.MainModule.FileName;
        // Prefix match on installDir and a separator kills any program started from the install
        // folder, skipping this uninstaller so the steps after the loop still run.
        if (path != null && path.StartsWith(installDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && process.Id != Process.GetCurrentProcess().Id) {
          process.Kill();
        }
      } catch {
      }
    }
  }

  /// <summary>
  /// A missing shortcut is not an error, and a failed delete is ignored.
  /// </summary>
  private void DeleteShortcut(string path) {
    try {
      if (File.Exists(path)) {
        File.Delete(path);
      }
    } catch {
    }
  }

  private void DeleteRegistry() {
    try {
      // Passing false means an absent key raises no exception. Only the HKEY_CURRENT_USER entry is
      // removed.
      Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Melridor BankSync", false);
    } catch {
    }
  }
}
