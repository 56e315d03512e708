using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Pelnevik.Legacy.App.Services;

/// <summary>
/// Opens a web address in the person's own browser, where a link from the app has to go.
/// </summary>
public static class Browser
{
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary><paramref name="address"/> is the web address to open, which has to be one.</summary>
    /// <returns>
    /// False where the address is not http or https, or where no browser answers for it.
    /// </returns>
    public static bool Open(Uri address)
    {
        // Only web addresses go to the shell, so a link cannot start a file or another program.
        if (address.Scheme != Uri.UriSchemeHttps && address.Scheme != Uri.UriSchemeHttp) return false;
        try
        {
            // Lets whichever browser Windows starts bring its window to the front.
            AllowSetForegroundWindow(AnyProcess);
            // UseShellExecute lets Windows pick the default browser for the address.
            Process.Start(new ProcessStartInfo(address.ToString()) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No browser registered for the scheme.
            return false;
        }
    }

    /// <summary>Any process, as AllowSetForegroundWindow takes it.</summary>
    private const int AnyProcess = -1;
}
