using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Pelnevik.Legacy.App.Services;

/// <summary>
/// Registers the app's own link protocol and hands links from a second launch to the running app.
/// </summary>
public static class Links
{
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// Under the current user's classes, so registering needs no administrator rights.
    /// </summary>
    private const string Key = @"Software\Classes\pelnevik-legacy";

    /// <summary>One pipe per Windows account.</summary>
    private static string PipeName => "Pelnevik.Legacy.Links." +
        System.Environment.UserName;

    /// <summary>The address the app was launched with, if any.</summary>
    public static string? From(IEnumerable<string> args) =>
        args.FirstOrDefault(a => a.StartsWith("pelnevik-legacy:", StringComparison.OrdinalIgnoreCase));

    /// <summary>Registers the protocol for this app, replacing what is there.</summary>
    public static void Register()
    {
        try
        {
            // With no known path to this program there is nothing to point the link at.
            if (Environment.ProcessPath is not { } processPath) return;
            // The path and the link are quoted, so spaces in either stay one argument.
            var command = $"\"{processPath}\" \"%1\"";
            using (var current = Registry.CurrentUser.OpenSubKey(Key + @"\shell\open\command"))
            {
                // Already pointing at this copy, so nothing is written.
                if (current?.GetValue(null) as string == command) return;
            }

            // The empty "URL Protocol" value is what makes Windows treat the key as a link scheme.
            using var key = Registry.CurrentUser.CreateSubKey(Key);
            key.SetValue(null, "URL:Pelnevik Legacy");
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey("DefaultIcon"))
                icon.SetValue(null, $"\"{processPath}\",0");
            using var commandKey = key.CreateSubKey(@"shell\open\command");
            commandKey.SetValue(null, command);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Not registering only means the links are not followed.
        }
    }

    /// <summary>
    /// Deregisters the protocol when it points at this copy of the program.
    /// </summary>
    public static void Unregister()
    {
        try
        {
            // With no known path it cannot tell whose registration this is, so it is left alone.
            if (Environment.ProcessPath is not { } processPath) return;
            // Untouched where a copy of the program not being removed is what it points at.
            using (var current = Registry.CurrentUser.OpenSubKey(Key + @"\shell\open\command"))
            {
                // Only a registration that names this program's path is removed, case aside.
                if (current?.GetValue(null) as string is not { } link ||
                    !link.Contains(processPath, StringComparison.OrdinalIgnoreCase)) return;
            }
            Registry.CurrentUser.DeleteSubKeyTree(Key, throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Left pointing at a program that is gone.
        }
    }

    /// <summary>
    /// Hands a link to the running app, where one is running.
    /// </summary>
    /// <returns>True when a running app took it; false where this one should go on and answer it.</returns>
    public static bool HandOver(string link)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits 800 ms; with no app running it times out, and this launch carries on itself.
            pipe.Connect(800);
            // Lets the running app bring its window to the front, which Windows otherwise
            // refuses a process that is not in the foreground.
            AllowSetForegroundWindow(AnyProcess);
            using var writer = new StreamWriter(pipe);
            // One line per link, since the listener reads a single line.
            writer.WriteLine(link);
            writer.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Any process, as AllowSetForegroundWindow takes it.</summary>
    private const int AnyProcess = -1;

    /// <summary>
    /// Listens for links from other launches and opens each one as it arrives, for as long as
    /// <paramref name="stop"/> stays unfired.
    /// </summary>
    /// <param name="open">The app's own handling of a link, which arrives on a pipe thread.</param>
    public static void Listen(Action<string> open, CancellationToken stop)
    {
        Task.Run(async () =>
        {
            // Each pass serves one launch and then makes a new pipe instance for the next.
            while (!stop.IsCancellationRequested)
            {
                NamedPipeServerStream server;
                try
                {
                    // One instance at a time, so further launches wait their turn or time out.
                    server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The name cannot be taken, for example by another running copy, so listening
                    // stops.
                    break;
                }
                try
                {
                    await server.WaitForConnectionAsync(stop);
                    using var reader = new StreamReader(server);
                    // Empty or over-long lines are dropped, so a link of at most 200 characters is
                    // opened.
                    if (await reader.ReadLineAsync(stop) is { Length: > 0 and <= 200 } link) open(link);
                }
                catch (OperationCanceledException)
                {
                    // Cancelling while waiting or reading ends the listener.
                    return;
                }
                catch (IOException)
                {
                    // A launch that connected and went away.
                }
                finally
                {
                    // Disposed on every path, so the next pass can create the pipe again.
                    await server.DisposeAsync();
                }
            }
        }, stop);
    }
}
