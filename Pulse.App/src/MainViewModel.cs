/*
 * Builds the main window's model. It creates every page view model around one shared host and
 * lists the navigable ones in Pages. It switches pages through Selected, so each page learns when
 * it is hidden or shown. Account changes can arrive off the UI thread, so they are dispatched back
 * first; they then re-raise the plan properties and mark Optimize and Games stale, but only when
 * the Pro state actually flipped. Shutdown disposes the dashboard on exit.
 */
using System;
using System.Collections.ObjectModel;
using System.Security.Principal;
using System.Windows;
using Pulse.Core;

namespace Pulse.App;

public sealed class MainViewModel : ObservableObject
{
    private PageViewModel? _selected;
    /// <summary>
    /// The Pro state as last seen. LicenseChanged compares against it, so stale marking happens
    /// only on a real flip between Free and Pro.
    /// </summary>
    private bool _wasPro;
    public MainViewModel(PulseHost host)
    {
        Host = host;
        // Host and Overlay are assigned before any page is constructed, so a page constructor that
        // reads them through this instance finds them set.
        Overlay = new OverlayDialogs();
        Dashboard = new DashboardViewModel(this);
        Diagnosis = new DiagnosisViewModel(this);
        Optimize = new OptimizeViewModel(this);
        Games = new GamesViewModel(this);
        Connection = new ConnectionViewModel(this);
        Startup = new StartupViewModel(this);
        Cleanup = new CleanupViewModel(this);
        ChangeLog = new ChangeLogViewModel(this);
        Settings = new SettingsViewModel(this);
        Welcome = new WelcomeViewModel(this);
        Update = new UpdateViewModel(this);

        // Welcome and Update are built but left out of Pages, so the navigable list holds only
        // these nine.
        Pages =
        [
            Dashboard,
            Diagnosis,
            Optimize,
            Games,
            Connection,
            Startup,
            Cleanup,
            ChangeLog,
            Settings,
        ];

        // Seeded before the account handler is attached, so the first change is compared against
        // the plan at startup.
        _wasPro = IsPro;
        // The handler is queued through Dispatch rather than run inline, because the event may be
        // raised from a background thread.
        Host.Account.Changed += () => Dispatch(AccountChanged);

        // Elevation is read once, and IsElevated never changes afterwards, so the warning reflects
        // the rights held at launch.
        using var identity = WindowsIdentity.GetCurrent();
        IsElevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public PulseHost Host { get; }

    public OverlayDialogs Overlay { get; }

    public IDialogs Dialogs => Overlay;

    public DashboardViewModel Dashboard { get; }

    public DiagnosisViewModel Diagnosis { get; }

    public OptimizeViewModel Optimize { get; }

    public GamesViewModel Games { get; }

    public ConnectionViewModel Connection { get; }

    public StartupViewModel Startup { get; }

    public CleanupViewModel Cleanup { get; }

    public ChangeLogViewModel ChangeLog { get; }

    public SettingsViewModel Settings { get; }

    public ObservableCollection<PageViewModel> Pages { get; }

    public WelcomeViewModel Welcome { get; }

    public UpdateViewModel Update { get; }

    public bool IsElevated { get; }

    public bool ShowElevationWarning => !IsElevated;

    public bool IsLaptop => Host.Device.IsLaptop;

    public string DeviceText => L.T(Host.Device.IsLaptop ? "Laptop" : "Desktop");

    public bool IsPro => Host.License.IsPro;

    public string PlanText => Host.License.IsPro ? "Pro" : L.T("Free");

    /// <summary>The plan as the About page spells it, where "Free" alone would not say what it is.</summary>
    public string PlanName => Host.License.IsPro ? "Pulse Pro" : L.T("Free plan");

    public PageViewModel? Selected
    {
        get => _selected;
        set
        {
            // Null is ignored, so the selection can never be cleared, for example by a list losing
            // its selected item.
            if (value == null)
            {
                return;
            }

            // Captured before Set overwrites the field, so the outgoing page can still be told it
            // is hidden. Selecting the same page again makes Set return false, and neither hook
            // fires.
            var previous = _selected;
            if (!Set(ref _selected, value))
            {
                return;
            }

            // The old page is hidden before the new one is shown. On the first selection previous
            // is null, so only OnShown runs.
            previous?.OnHidden();
            value.OnShown();
        }
    }

    public void Navigate(PageViewModel page) => Selected = page;

    /// <summary>
    /// Runs on the UI thread. Engine work happens on background threads, but ObservableCollection
    /// must be raised from the dispatcher, so a background continuation marshals back with this.
    /// </summary>
    public void Dispatch(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);

    public void LicenseChanged()
    {
        OnPropertyChanged(nameof(PlanText));
        OnPropertyChanged(nameof(PlanName));
        OnPropertyChanged(nameof(IsPro));
        Settings.NotifyPlan();

        // The plan text is refreshed on every call, but the checks are marked stale only when the
        // plan went from Free to Pro or back.
        if (_wasPro == IsPro)
        {
            return;
        }

        // The rules went with the plan, so what was checked waits on what the new plan allows.
        _wasPro = IsPro;
        Optimize.MarkStale();
        Games.MarkStale();
    }

    /// <summary>A different account is a different plan and a different sample, and the Settings page shows both.</summary>
    private void AccountChanged()
    {
        // Settings is told about the account first; then the plan path runs, including its flip
        // check.
        Settings.NotifyAccount();
        LicenseChanged();
    }

    /// <summary>Stops the timers.</summary>
    public void Shutdown() => Dashboard.Dispose();
}
