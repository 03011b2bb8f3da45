/*
 * The base of every page in the rail. A page has a title, an icon, optional tabs, an optional
 * search, and the actions its floating bar shows. Its reading of the PC is done by Refresh, which
 * Load runs the first time and again once the page was marked stale. RunBusy wraps the page's work:
 * it raises IsBusy around it, says what is going on, logs what the work throws, and reads a shown
 * page again at the end when something marked it stale meanwhile.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Threading;
using Pulse.Core;

namespace Pulse.App;

/// <summary>One button of a page's action bar.</summary>
/// <param name="IsPrimary">Drawn as the bar's main button.</param>
/// <param name="IsAccent">Drawn in the accent colour.</param>
/// <param name="ShowsBusy">Reads the page's busy text while the page is busy.</param>
public sealed record PageAction(string Label, RelayCommand Command, string IconKey, bool IsPrimary, bool IsAccent, bool ShowsBusy);

public abstract class PageViewModel : ObservableObject
{
    /// <summary>How long a work started without its message runs before the message shows anyway.</summary>
    private static readonly TimeSpan LateMessage = TimeSpan.FromMilliseconds(600);

    private bool _loaded, _stale, _isBusy, _showContent = true;
    private string _busyText = "", _searchText = "";
    private TabViewModel? _selectedTab;

    protected PageViewModel(MainViewModel main) => Main = main;

    public MainViewModel Main { get; }

    public PulseHost Host => Main.Host;

    public IDialogs Dialogs => Main.Dialogs;

    public abstract string Title { get; }

    public abstract string IconKey { get; }

    /// <summary>The name in the rail, where a shorter one may fit better.</summary>
    public virtual string RailTitle => Title;

    public virtual bool HasSearch => false;

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (Set(ref _searchText, value ?? "")) OnSearchChanged();
        }
    }

    protected virtual void OnSearchChanged()
    {
    }

    public ObservableCollection<TabViewModel> Tabs { get; } = [];

    public bool HasTabs => Tabs.Count > 0;

    /// <summary>The tab shown; the first tab added starts selected. Null is ignored.</summary>
    public TabViewModel? SelectedTab
    {
        get => _selectedTab;
        set
        {
            if (value is null || !Set(ref _selectedTab, value)) return;
            OnPropertyChanged(nameof(SelectedTabKey));
            OnTabChanged();
        }
    }

    public string SelectedTabKey => SelectedTab?.Key ?? "";

    protected virtual void OnTabChanged()
    {
    }

    protected TabViewModel AddTab(string key, string title)
    {
        var tab = new TabViewModel(key, title);
        Tabs.Add(tab);
        // Set on the field: the page is still being built, so nothing must react yet.
        _selectedTab ??= tab;
        return tab;
    }

    public ObservableCollection<PageAction> Actions { get; } = [];

    public bool HasActions => Actions.Count > 0;

    protected void AddAction(string label, RelayCommand command, string iconKey, bool primary = false, bool accent = true, bool busy = true) =>
        Actions.Add(new PageAction(label, command, iconKey, primary, accent, busy));

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(ShowBusyText));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>What the page is busy with; empty while it is not, or while the work runs quietly.</summary>
    public string BusyText
    {
        get => _busyText;
        private set
        {
            if (Set(ref _busyText, value)) OnPropertyChanged(nameof(ShowBusyText));
        }
    }

    public bool ShowBusyText => IsBusy && BusyText.Length > 0;

    /// <summary>False while a work that has nothing to show yet runs, so the busy text stands alone.</summary>
    public bool ShowContent { get => _showContent; private set => Set(ref _showContent, value); }

    /// <summary>
    /// Runs the page's work on the UI thread (its awaits come back there), with IsBusy raised around it;
    /// a second call while busy is skipped. What the work throws is logged, never rethrown.
    /// </summary>
    /// <param name="text">What the page is doing, in words.</param>
    /// <param name="showContent">False hides the page's content while the work runs.</param>
    /// <param name="quiet">No busy text at all: the row being changed shows it.</param>
    /// <param name="recordBusy">Writes the work and how long it took to the log.</param>
    /// <param name="startMessage">False holds the busy text back until the work has run a moment, so a quick re-read does not flash it.</param>
    /// <param name="refreshAfter">Afterwards every binding of the page is read again; the page is not scanned again.</param>
    protected async Task RunBusy(string text, Func<Task> work, bool showContent = true, bool quiet = false,
        bool recordBusy = true, bool startMessage = true, bool refreshAfter = false)
    {
        if (IsBusy) return;
        var clock = Stopwatch.StartNew();
        IsBusy = true;
        ShowContent = showContent;
        DispatcherTimer? late = null;
        if (!quiet && startMessage) BusyText = text;
        else if (!quiet)
        {
            late = new DispatcherTimer { Interval = LateMessage };
            late.Tick += (_, _) => { late.Stop(); if (IsBusy) BusyText = text; };
            late.Start();
        }
        if (recordBusy) Log.Info($"{Title}: {text}.");
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            Log.Warn($"{Title}: {text} did not finish.", ex);
        }
        finally
        {
            late?.Stop();
            BusyText = "";
            ShowContent = true;
            IsBusy = false;
        }
        if (recordBusy) Log.Info($"{Title}: {text} took {clock.ElapsedMilliseconds} ms.");
        if (refreshAfter) OnPropertyChanged(string.Empty);
        // Something marked the page stale while it worked, and it is on screen: read it again now.
        if (_stale && ReferenceEquals(Main.Selected, this)) Load();
    }

    /// <summary>Says the page's reading is out of date; it is read again on the next Load.</summary>
    public void MarkStale() => _stale = true;

    /// <summary>Reads the page when it never was, or was marked stale; a busy page keeps the mark for later.</summary>
    public void Load()
    {
        if ((_loaded && !_stale) || IsBusy) return;
        _loaded = true;
        _stale = false;
        Refresh();
    }

    /// <summary>Reads the PC for this page. Pages that read nothing leave it empty.</summary>
    protected virtual void Refresh()
    {
    }

    public virtual void OnShown() => Load();

    public virtual void OnHidden()
    {
    }
}
