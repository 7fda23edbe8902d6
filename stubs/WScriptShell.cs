// Stand-in for Windows Script Host's WScript.Shell, taken into the setup only off Windows, where
// CreateObject("WScript.Shell") makes this class. Only the members the setup calls: a shortcut is
// saved as plain text lines naming its target, working folder and description.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WScriptShell
{
    public WScriptShortcut CreateShortcut(string path)
    {
        return new WScriptShortcut(path);
    }
}

public class WScriptShortcut
{
    private readonly string path;
    public string TargetPath { get; set; }
    public string WorkingDirectory { get; set; }
    public string Description { get; set; }

    public WScriptShortcut(string path)
    {
        this.path = Path.GetFullPath(path);
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, new string[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "Description=" + Description });
    }
}
