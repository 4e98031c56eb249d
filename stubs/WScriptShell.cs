// Stand-in for the Windows Script Host shell object ("WScript.Shell"), which Mono has no COM to
// reach. Setup finds it by its ProgId beside Setup.exe; it writes each shortcut as a text file.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WScriptShell
{
    public Shortcut CreateShortcut(string path)
    {
        return new Shortcut(path);
    }
}

public class Shortcut
{
    readonly string path;

    public Shortcut(string path)
    {
        this.path = path;
    }

    public string TargetPath { get; set; }
    public string WorkingDirectory { get; set; }
    public string IconLocation { get; set; }
    public string Description { get; set; }

    public void Save()
    {
        // The Start-menu path is relative under Mono, and a new HOME may have no desktop folder.
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllText(full, "TargetPath=" + TargetPath + "\nWorkingDirectory=" + WorkingDirectory
            + "\nIconLocation=" + IconLocation + "\nDescription=" + Description + "\n");
    }
}
