using Microsoft.Extensions.DependencyInjection;
using Pelnevik.Legacy.App.Services;
using Pelnevik.Legacy.App.ViewModels;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Local;
using Velopack;

namespace Pelnevik.Legacy.App;

public partial class App : System.Windows.Application
{
    ServiceProvider? _services;
    readonly CancellationTokenSource _stop = new();

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        var link = Links.From(e.Args);

        // another instance is already running? hand the link over and leave.
        if (link is not null && Links.HandOver(link))
        {
            // The second instance exits without building services or showing a window; the running
            // one opens the link.
            Shutdown();
            return;
        }

        // we are the only instance, so we register to receive links
        Links.Register();

        var services = new ServiceCollection();
        // LocalStore is built from Vault.StorePath directly rather than resolved through Vault, so
        // the two registrations may appear in either order.
        services.AddSingleton(_ => new LocalStore(Vault.StorePath));
        services.AddSingleton<Vault>();
        services.AddSingleton<Sounds>();
        services.AddSingleton<Microsoft365>();
        services.AddSingleton(_ => new System.Net.Http.HttpClient
        {
            BaseAddress = Vault.Site,
            Timeout = TimeSpan.FromSeconds(30),
        });
        services.AddSingleton(sp => new PelnevikClient(
            sp.GetRequiredService<System.Net.Http.HttpClient>(),
            new System.Net.Http.HttpClient
            {
                BaseAddress = Vault.Site,

                // slow calls get three minutes so that we never hang
                Timeout = TimeSpan.FromSeconds(180),
            }));
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();

        _services = services.BuildServiceProvider();

        var window = _services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();

        var model = _services.GetRequiredService<MainViewModel>();
        if (link is not null)
        {
            model.OpenLink(link);
        }

        // we prepare any update in the background and show what it says once it is ready
        _ = System.Threading.Tasks.Task.Run(Updates.PrepareAsync).ContinueWith(
            t =>
            {
                // t.Result rethrows if PrepareAsync faulted, and that exception stays inside this
                // discarded task, so startup never sees it.
                if (t.Result is { } said)
                {
                    // Only the assignment is marshalled to the UI thread; the bound model property
                    // must not be set from the pool thread this continuation runs on.
                    Dispatcher.BeginInvoke(() => model.UpdateSaid = said);
                }
            },
            System.Threading.Tasks.TaskScheduler.Default);

        // and we stay listening for the next link, coming from another instance
        Links.Listen(l => Dispatcher.BeginInvoke(() =>
        {
            window.ComeForward();
            model.OpenLink(l);
        }), _stop.Token);
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Cancelling first ends the link listener before the services it calls into are disposed.
        _stop.Cancel();
        _services?.Dispose();
        base.OnExit(e);
    }
}
