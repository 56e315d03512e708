/*
 * Lets Velopack handle its install hooks, unregistering links before uninstall, then runs the WPF
 * application.
 */
using Velopack;

namespace Pelnevik.Legacy.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => Services.Links.Unregister())
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
