// Stand-in for Windows Script Host's WScript.Shell COM object, which makes the shortcuts on
// Windows. It is compiled into the setup only where the build is not on Windows; a shortcut here
// is a text file holding its four values, one a line.
namespace WScript;

using System.IO;

internal class Shell
{
    public Shortcut CreateShortcut(string path) => new(path);
}

internal class Shortcut
{
    readonly string path;
    public Shortcut(string path) => this.path = path;
    public string TargetPath { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string IconLocation { get; set; } = "";
    public string Description { get; set; } = "";

    public void Save()
    {
        // Windows always has the Desktop; a fresh home folder here may not.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory, IconLocation, Description });
    }
}
