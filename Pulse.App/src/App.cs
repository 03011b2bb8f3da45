/*
 * The start. Main waits for the closing copy when Settings restarted Pulse (--again), reads the
 * smoke switches (a switch missing its value is logged and ends it with 1), and runs the
 * application; its exit code is the application's. OnStartup builds the host on Windows itself,
 * picks the language, builds the main model and window, selects the Dashboard, opens the first
 * screen until it has been done once (not in a smoke run), and starts looking for updates.
 * A smoke run starts once the window has drawn itself. On the way out the dashboard's timers
 * stop, the update check is cancelled and a downloaded update is installed, unless Windows is
 * ending the session.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using Pulse.Core;
using Pulse.Core.Platform;

namespace Pulse.App;

public sealed class App : Application
{
    /// <summary>How long a restart waits for the copy it replaces to close.</summary>
    private static readonly TimeSpan ClosingWait = TimeSpan.FromSeconds(30);

    /// <summary>The application's resources, then one dictionary of DataTemplates per page.</summary>
    private static readonly string[] Dictionaries =
    [
        "src/Icons.xaml", "src/Resources.xaml",
        "src/Views/DashboardView.xaml", "src/Views/DiagnosisView.xaml", "src/Views/OptimizeView.xaml",
        "src/Views/GamesView.xaml", "src/Views/ConnectionView.xaml", "src/Views/StartupView.xaml",
        "src/Views/CleanupView.xaml", "src/Views/ChangeLogView.xaml", "src/Views/SettingsView.xaml",
    ];

    private readonly SmokeOptions? _smoke;
    private readonly CancellationTokenSource _closing = new();
    private MainViewModel? _main;

    private App(SmokeOptions? smoke)
    {
        _smoke = smoke;
        foreach (var name in Dictionaries)
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri($"/Pulse;component/{name}", UriKind.Relative) });
    }

    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--again", StringComparer.OrdinalIgnoreCase)) WaitForClosingCopy();
        SmokeOptions? smoke;
        try { smoke = SmokeOptions.Parse(args); }
        catch (ArgumentException ex)
        {
            Log.Error("Pulse could not read its switches.", ex);
            return 1;
        }
        return new App(smoke).Run();
    }

    /// <summary>Waits for the other copies of Pulse to exit, as the one that started this one is closing.</summary>
    private static void WaitForClosingCopy()
    {
        using var self = Process.GetCurrentProcess();
        foreach (var other in Process.GetProcessesByName(self.ProcessName))
        {
            using (other)
            {
                if (other.Id != self.Id) other.WaitForExit(ClosingWait);
            }
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // An exception that escapes a UI-thread handler is logged and shown as a message, and the
        // app ends with code 1, which Run and then Main return.
        DispatcherUnhandledException += (_, args) =>
        {
            args.Handled = true;
            Log.Error("Pulse stopped on an error.", args.Exception);
            MessageBox.Show(args.Exception.Message, "Pulse", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            Shutdown(1);
        };

        var host = new PulseHost(new WindowsSystem());
        // Windows' own language stays the UI culture: Settings judges "Like Windows" against it.
        L.Language = L.Pick(host.Settings.Language, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

        var main = _main = new MainViewModel(host);
        var window = new MainWindow { DataContext = main };
        MainWindow = window;
        main.Selected = main.Dashboard;
        // A smoke run leaves it closed: its --welcome pass shows it by itself.
        if (!host.Settings.WelcomeDone && _smoke is null) main.Welcome.Open();
        main.Update.Start(_closing.Token);

        if (_smoke is { } options)
        {
            void Rendered(object? sender, EventArgs args)
            {
                window.ContentRendered -= Rendered;
                new Smoke(window, main, options).Start();
            }
            window.ContentRendered += Rendered;
        }
        window.Show();
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        _main?.Update.WindowsIsEnding();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _main?.Shutdown();
        _closing.Cancel();
        _main?.Update.InstallOnExit();
        base.OnExit(e);
    }
}
