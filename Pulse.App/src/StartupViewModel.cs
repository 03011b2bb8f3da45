/*
 * Lists every startup entry the host reports as a row. Each row carries its enabled state and,
 * read from the change journal, whether it was on before Pulse first changed it. Flipping a row's
 * switch calls back into the page's Toggle. Toggle either undoes the journal records that turned
 * the entry off or records a new change. It then updates the row's entry and BeforePulse and asks
 * for the summary to be recounted. Refresh rebuilds the whole list from Windows and the journal,
 * while changing tab only re-filters the same rows. The tab counts, summary sentences and
 * empty-state words are all derived from Items and the selected tab.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using Pulse.Core;
using Pulse.Core.Engine;
using Pulse.Core.Startup;

namespace Pulse.App;

/// <summary>One thing that starts with Windows.</summary>
public sealed class StartupItemViewModel(StartupEntry entry, Func<StartupItemViewModel, bool, bool> toggle) : ObservableObject
{
    /// <summary>
    /// The switch state that is shown; it only changes when toggle reports success.
    /// </summary>
    private bool _enabled = entry.Enabled;
    private ImageSource? _icon;
    /// <summary>
    /// Kept apart from _icon so that a command with no icon is looked up once, not on every read of
    /// Icon.
    /// </summary>
    private bool _iconRead;

    /// <summary>
    /// The entry as Windows has it. Changing the switch writes Windows and then sets this, so
    /// the row follows the change without anybody pressing Reload.
    /// </summary>
    public StartupEntry Entry { get; set; } = entry;

    public string Name => Entry.Name;
    public string Command => Entry.Command;
    public string Source => L.T(Entry.SourceLabel);

    /// <summary>
    /// Where in the registry or on disk the entry lives, for somebody who wants to know exactly
    /// what is being left to start. The names are Windows's own, so not translated.
    /// </summary>
    public string SourceDetail => Entry.Source switch
    {
        StartupSource.UserRunKey => @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run",
        StartupSource.MachineRunKey => @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Run",
        StartupSource.MachineRunKey32 => @"HKEY_LOCAL_MACHINE\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
        StartupSource.UserStartupFolder => Environment.GetFolderPath(Environment.SpecialFolder.Startup),
        _ => Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)
    };

    /// <summary>The app's own icon, read once. Nothing if the file is not there any more.</summary>
    public ImageSource? Icon
    {
        get
        {
            if (_iconRead)
            {
                return _icon;
            }

            _iconRead = true;
            // A null result is cached like any other, so HasIcon stays false without a second
            // lookup.
            return _icon = AppIcons.ForCommand(Entry.Command);
        }
    }

    /// <summary>Whether the app has its own icon, which is what decides between it and the letter.</summary>
    public bool HasIcon => Icon is not null;

    /// <summary>The first letter, for an app that has no icon of its own to show.</summary>
    public string Initial => Name.Length > 0 ? Name[..1].ToUpperInvariant() : "?";

    /// <summary>The command Windows runs, or a note that none is recorded.</summary>
    public string CommandText => HasCommand ? Command : L.T("No command recorded");
    public bool HasCommand => !string.IsNullOrWhiteSpace(Command);
    public string Tip => HasCommand ? Name + "\n" + Command : Name;

    /// <summary>
    /// Whether Windows had this switched on before Pulse ever changed it, or
    /// <see langword="null"/> when the record could not be read.
    /// </summary>
    /// <remarks>
    /// Once Pulse has turned one of these off, that is no longer what is written against it, so it
    /// cannot be re-read to answer "was it already off". Nothing is written down to find this
    /// out, so building the view does not write anything.
    /// </remarks>
    public bool? BeforePulse { get; set; }

    /// <summary>Whether Windows had this switched on before Pulse ever changed it.</summary>
    public bool WasOn => BeforePulse ?? _enabled;

    /// <summary>
    /// Whether Pulse is the reason this is the way it is. False when there is no record of a
    /// change by Pulse.
    /// </summary>
    public bool IsByPulse => WasOn != _enabled;

    /// <summary>Whether the switch shows Pulse's colour: on, and on because of Pulse.</summary>
    public bool IsLit => _enabled && IsByPulse;

    /// <summary>
    /// What the switch is, for someone who cannot see its colour. Two things are on in this list,
    /// and they are very different: one starts with Windows, the other is a Pulse change about to
    /// be taken back.
    /// </summary>
    public string StateText => _enabled
        ? (IsByPulse ? L.T("On, by Pulse") : L.T("On"))
        : (IsByPulse ? L.T("Off, by Pulse") : L.T("Off"));

    /// <summary>
    /// IsByPulse compares WasOn with the switch. When BeforePulse is null, WasOn falls back to the
    /// switch itself, so IsByPulse is false and there is no tip. An entry recorded as on before
    /// Pulse and now off gives the second case.
    /// </summary>
    public string? StateTip => (IsByPulse, _enabled) switch
    {
        (false, _) => null,
        (true, false) => L.T("It started with Windows until Pulse turned it off. Turning it on puts it back exactly as it was."),
        (true, true) => L.T("It was turned off until Pulse turned it on.")
    };

    /// <summary>
    /// The state of the switch and where the entry is listed, in words, for somebody who prefers
    /// being told that to working it out from the colour.
    /// </summary>
    public string HelpText => (_enabled, IsByPulse) switch
    {
        (true, false) => L.F("Starts with Windows. Listed in {0}.", Source),
        (true, true) => L.F("Starts with Windows, changed by Pulse. Listed in {0}.", Source),
        (false, false) => L.F("Does not start with Windows. Listed in {0}.", Source),
        (false, true) => L.F("Does not start with Windows, changed by Pulse. Listed in {0}.", Source)
    };

    public bool IsEnabled
    {
        get => _enabled;
        set
        {
            // Setting the same value does nothing, so a binding that echoes the current state
            // never calls toggle.
            if (_enabled == value)
            {
                return;
            }

            // toggle writes Windows and returns whether it worked; on false, _enabled keeps its
            // old value.
            if (toggle(this, value))
            {
                _enabled = value;
            }

            // The change is raised even when toggle failed, so a two-way bound switch the user
            // already moved is pulled back to the unchanged value. The dependent texts are raised
            // because each of them reads _enabled.
            OnPropertyChanged();
            OnPropertyChanged(nameof(WasOn));
            OnPropertyChanged(nameof(IsByPulse));
            OnPropertyChanged(nameof(IsLit));
            OnPropertyChanged(nameof(StateText));
            OnPropertyChanged(nameof(StateTip));
            OnPropertyChanged(nameof(HelpText));
        }
    }
}

/// <summary>
/// Everything that starts when Windows does, and the switch to stop one doing it.
/// </summary>
public sealed class StartupViewModel : PageViewModel
{
    /// <summary>
    /// The tabs are kept so UpdateSummary can set their counts.
    /// </summary>
    private readonly TabViewModel _allTab;
    private readonly TabViewModel _onTab;
    private readonly TabViewModel _offTab;
    /// <summary>
    /// Set when the last Refresh threw. Until the next Refresh, it selects the failure wording in
    /// EmptyTitle and EmptyText.
    /// </summary>
    private bool _failed;
    private string _summary = "";
    private string _summaryByPulse = "";

    public ObservableCollection<StartupItemViewModel> Items { get; } = new();

    public StartupViewModel(MainViewModel main) : base(main)
    {
        _allTab = AddTab("all", L.T("All"));
        _onTab = AddTab("on", L.T("On"));
        _offTab = AddTab("off", L.T("Off"));

        // The default view over Items is filtered rather than copied, so a tab change re-tests the
        // same rows against SelectedTabKey; any other key shows every row.
        ItemsView = CollectionViewSource.GetDefaultView(Items);
        ItemsView.Filter = obj => obj is StartupItemViewModel item && SelectedTabKey switch
        {
            "on" => item.IsEnabled,
            "off" => !item.IsEnabled,
            _ => true
        };

        // Reload is disabled while the page is busy.
        ReloadCommand = new RelayCommand(Refresh, enabled: () => !IsBusy);
        AddAction(L.T("Reload"), ReloadCommand, "Icon.Refresh");
    }

    public override string Title => L.T("Startup apps");
    public override string IconKey => "Icon.Startup";
    public ICollectionView ItemsView { get; }
    public RelayCommand ReloadCommand { get; }

    /// <summary>How many app starts with Windows and how many of those are off, as the page reads it.</summary>
    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    /// <summary>How many of the off ones Pulse was the reason for.</summary>
    public string SummaryByPulse
    {
        get => _summaryByPulse;
        private set => Set(ref _summaryByPulse, value);
    }

    /// <summary>Whether anything was found at all, which decides whether the summary line is there at all.</summary>
    public bool HasItems => Items.Count > 0;

    /// <summary>
    /// IsEmpty follows the filtered view. On the Off tab it is true when nothing is off, even
    /// though Items has rows, and EmptyTitle then picks that tab's own wording.
    /// </summary>
    public bool IsEmpty => ItemsView.IsEmpty;
    public bool IsFailed => _failed;

    /// <summary>
    /// Why the filter is empty, in words, for the shared empty-state presenter.
    ///
    /// "Nothing starts with Windows" and "no app is turned off" are not the same problem, so
    /// each tab says its own.
    /// </summary>
    public string EmptyTitle => _failed ? L.T("Startup apps could not be read")
        : Items.Count == 0 ? L.T("Nothing is set to start with Windows")
        : SelectedTabKey switch
        {
            "on" => L.T("Every app is turned off"),
            "off" => L.T("No app is turned off"),
            _ => L.T("No startup apps found")
        };

    /// <summary>
    /// Uses the same order as EmptyTitle: a failed read comes first, then an empty list, then the
    /// selected tab.
    /// </summary>
    public string EmptyText => _failed
        ? L.T("Nothing was changed. Press Reload to try again.")
        : Items.Count == 0
            ? L.T("If you have just installed something, press Reload.")
            : SelectedTabKey switch
            {
                "on" => L.T("Turn one back on from the Off tab and it is listed here."),
                "off" => L.T("Turn one off on the All tab and it is listed here."),
                _ => L.T("Press Reload to read the list again.")
            };

    /// <summary>
    /// A tab change only re-filters and never calls Refresh.
    /// </summary>
    protected override void OnTabChanged() => RefreshView();

    protected override void Refresh()
    {
        // Rows are cleared before the read, so a failure leaves the list empty rather than showing
        // rows from an earlier read.
        Items.Clear();
        _failed = false;

        try
        {
            // Read once, not once per row.
            IReadOnlyList<ChangeSet> changes = Host.Engine.Journal.All;
            // Enabled entries sort first, then by name ignoring case, so "adobe" comes before
            // "Zoom" among the enabled ones.
            foreach (StartupEntry entry in Host.Startup.List().OrderByDescending(e => e.Enabled)
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Every row gets the page's Toggle as its callback.
                Items.Add(new StartupItemViewModel(entry, Toggle) { BeforePulse = BeforePulse(changes, entry.Id) });
            }
        }
        catch (Exception ex)
        {
            _failed = true;
            Log.Error("Listing startup apps failed.", ex);
            // UpdateSummary still runs after a failure, so the tab counts drop to zero.
            Dialogs.Error(L.T("Startup apps could not be read"), ex.Message);
        }

        UpdateSummary();
    }

    /// <summary>
    /// Whether Windows had this switched on before Pulse first changed it, read from the
    /// recorded value, or <see langword="null"/> when nothing records it or the record could
    /// not be read.
    /// </summary>
    /// <remarks>
    /// <para>It cannot be read off the entry in Windows any more once Pulse has written it: that
    /// now says off, so the row would look as though Pulse had not touched it.</para>
    /// <para>Read from the journal rather than by looking at the entry, so nothing is written
    /// here, which is what makes this safe to run on every page load.</para>
    /// </remarks>
    private static bool? BeforePulse(IReadOnlyList<ChangeSet> changes, string id)
    {
        // Takes the first active "startup" change set for this entry id, in the order the journal
        // returns them.
        ChangeSet? first = changes.FirstOrDefault(s => s.IsActive && s.Kind == "startup" && s.RefId == id);
        // No such set, or a set with no registry undo step, gives null, and the row then falls
        // back to its current switch.
        if (first?.Steps.OfType<RegistryUndo>().FirstOrDefault() is not { } step)
        {
            return null;
        }

        try
        {
            // No recorded value, or one that is not binary at all: Windows reports absence as on,
            // and so do we, so that undoing the record can put the entry back the way it was.
            if (step.Previous is not { Kind: Pulse.Core.Platform.RegKind.Binary } previous)
            {
                // A previous value that is missing or not binary counts as on.
                return true;
            }

            byte[] bytes = previous.AsBinary();
            // Otherwise, an empty value or one whose first byte has its lowest bit clear counts as
            // on: a first byte of 0x02 gives on, and 0x03 gives off.
            return bytes.Length == 0 || (bytes[0] & 0x01) == 0;
        }
        catch (FormatException)
        {
            // A value that cannot be read as bytes gives null, the same as having no record.
            return null;
        }
    }

    /// <summary>Changing a tab must not read the disk again.</summary>
    private void RefreshView()
    {
        // Re-runs the filter over the rows already in Items, without reading Windows again.
        ItemsView.Refresh();
        NotifyEmpty();
    }

    private void NotifyEmpty()
    {
        // All of these depend on the filter, the tab or _failed, and none is set through Set, so
        // each one is raised by hand.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IsFailed));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyText));
    }

    private void UpdateSummary()
    {
        // Counts read the rows' current switches. For example, 5 rows with 3 on and 2 off, both by
        // Pulse, give "3 apps start with Windows. 2 are turned off." and "Pulse turned them all
        // off."
        int enabled = Items.Count(item => item.IsEnabled);
        int disabled = Items.Count - enabled;
        // Only off rows that Pulse is the reason for are counted. With 3 off and 1 by Pulse,
        // SummaryByPulse reads "Pulse turned off 1 of them."; with a single off row by Pulse, it
        // reads "Pulse turned it off."
        int byPulse = Items.Count(item => !item.IsEnabled && item.IsByPulse);

        _allTab.Count = Items.Count;
        _onTab.Count = enabled;
        _offTab.Count = disabled;

        string starts = enabled switch
        {
            0 => L.T("Nothing starts with Windows."),
            1 => L.T("1 app starts with Windows."),
            _ => L.F("{0} apps start with Windows.", enabled)
        };

        string off = disabled switch
        {
            0 => L.T("None are turned off."),
            1 => L.T("1 is turned off."),
            _ => L.F("{0} are turned off.", disabled)
        };

        // Nothing found, which is what a virtual machine or a locked-down account looks like to
        // every scan on this page, would otherwise read "Nothing starts with Windows. None are
        // turned off." which is a true sentence about a machine that is not this one.
        Summary = Items.Count == 0 ? starts : starts + " " + off;
        // Nothing is said until something by Pulse is turned off.
        SummaryByPulse = byPulse == 0 ? ""
            : disabled == 1 ? L.T("Pulse turned it off.")
            : byPulse == disabled ? L.T("Pulse turned them all off.")
            : L.F("Pulse turned off {0} of them.", byPulse);
        // HasItems is computed from Items.Count, so it is raised here after every rebuild or
        // toggle, and the filter runs again so a toggled row moves to its tab.
        OnPropertyChanged(nameof(HasItems));
        RefreshView();
    }

    private bool Toggle(StartupItemViewModel item, bool enable)
    {
        OptimizationEngine engine = Host.Engine;

        // Turning one on undoes the records that turned it off, so it comes back exactly as it
        // was. There can be more than one such record, and each is undone in turn.
        ChangeSet? offByPulse()
        {
            // Only a set whose title starts with "Startup off: " counts. That is the prefix this
            // method writes when it turns an entry off, so a "Startup on: " record is never
            // reverted here.
            ChangeSet? set = engine.Journal.ActiveFor("startup", item.Entry.Id);
            return set is not null && set.Title.StartsWith("Startup off: ", StringComparison.Ordinal) ? set : null;
        }

        OperationResult result;
        // The local function is called anew for each check, so it always reads the journal as it
        // stands after the previous revert.
        if (enable && offByPulse() is not null)
        {
            do
            {
                // Two active off records for the same entry are reverted one after the other. The
                // loop stops at the first failed revert, and result carries that failure.
                result = engine.RevertChangeSet(offByPulse()!.Id);
            } while (result.Success && offByPulse() is not null);
        }
        else
        {
            // Used when turning off, or when turning on with no off record by Pulse. The title is
            // the action plus the entry name, which is what offByPulse later matches.
            string action = enable ? "Startup on: " : "Startup off: ";
            result = engine.RunJournaled("startup", item.Entry.Id, action + item.Entry.Name,
                rec => Host.Startup.SetEnabled(item.Entry, enable, rec));
        }

        if (!result.Success)
        {
            Dialogs.Error(L.F("{0} could not be changed", item.Entry.Name), result.Message);
            // Returning false makes the row keep its old switch state.
            return false;
        }

        // The entry is a record, so a copy with the new Enabled replaces it and every other field
        // stays as read.
        item.Entry = item.Entry with { Enabled = enable };
        // Re-read from the journal, because the revert or the new record has just changed what it
        // holds for this id.
        item.BeforePulse = BeforePulse(engine.Journal.All, item.Entry.Id);
        // Other pages built from the journal or the system state are told their data is out of
        // date.
        Main.ChangeLog.MarkStale();
        Main.Diagnosis.MarkStale();
        // UpdateSummary counts IsEnabled, which the row only sets after this returns true. It is
        // handed to Main.Dispatch rather than called here, because calling it now would count this
        // row in its old state.
        Main.Dispatch(UpdateSummary);
        return true;
    }
}
