// Stand-in for Windows Script Host's WScript.Shell (shortcuts), compiled into setup when it is not
// built on Windows. Only what setup calls: CreateShortcut gives a shortcut whose properties are
// read back from an existing file, and Save writes them as "name=value" lines.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public sealed class WScriptShell
{
    public WshShortcut CreateShortcut(string path) { return new WshShortcut(path); }
}

public sealed class WshShortcut
{
    readonly string path;

    internal WshShortcut(string path)
    {
        this.path = path;
        if (!File.Exists(path)) return;
        foreach (string line in File.ReadAllLines(path))
        {
            string[] pair = line.Split(new[] { '=' }, 2);
            if (pair[0] == "TargetPath") TargetPath = pair[1];
            else if (pair[0] == "IconLocation") IconLocation = pair[1];
            else if (pair[0] == "WorkingDirectory") WorkingDirectory = pair[1];
        }
    }

    public string TargetPath { get; set; }
    public string IconLocation { get; set; }
    public string WorkingDirectory { get; set; }

    public void Save()
    {
        File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "IconLocation=" + IconLocation, "WorkingDirectory=" + WorkingDirectory });
    }
}
