using System.Diagnostics;

namespace Pelnevik.Legacy.App.Services;

/// <summary>
/// Opens a file on this computer with whatever already handles it.
/// </summary>
public static class LocalFile
{
    /// <summary>True where Windows has a program for the file and asked it to open it.</summary>
    public static bool Open(string path)
    {
        // Only a full path to a file that is there.
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path)) return false;
        try
        {
            // The shell picks the program registered for the file's type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Nothing registered for the type of file.
            return false;
        }
    }
}
