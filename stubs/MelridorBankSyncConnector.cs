// Stand-in for the product's connector app, which this project doesn't hold: it writes its process
// id into connector.pid in its own folder (the file the setup's StopConnectorPidFile reads) and shows
// a small window until it is closed or killed. Nothing more.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

public static class MelridorBankSyncConnector
{
    [STAThread]
    public static void Main()
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connector.pid"), Process.GetCurrentProcess().Id.ToString());
        Application.Run(new Form { Text = "Melridor BankSync Connector (stand-in)" });
    }
}
