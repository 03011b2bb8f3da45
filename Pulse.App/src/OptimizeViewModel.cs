/*
 * Models the Optimize page's preset strip and the headings of its tweak list. Each PresetItem
 * wraps a preset and reports a pick through a callback owned by its caller. It holds an on/total
 * count pushed in by Show, and its percent, completion and progress text are all derived from that
 * count. TweakGroupViewModel is a heading placed next to its rows, and its count text is set from
 * outside.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Pulse.Core;
using Pulse.Core.Engine;
using License = Pulse.Core.Engine.License;
using Pulse.Core.Settings;

namespace Pulse.App;

/// <summary>
/// One row in the presets strip.
/// </summary>
public sealed class PresetItem : ObservableObject
{
    private bool _isSelected;

    /// <summary>How many of this preset's tweaks are already on, and how many a check could do here.</summary>
    private int _on;
    private int _total;

    public PresetItem(Preset preset, bool locked, Action<PresetItem> pick)
    {
        Preset = preset;
        IsLocked = locked;
        // The command hands this item back to the owner's callback, so the owner decides what
        // picking means, including which item gets IsSelected.
        PickCommand = new RelayCommand(() => pick(this));
    }

    public Preset Preset { get; }

    public string Name => NameOf(Preset);

    public string Description => L.T(Preset.Description);

    /// <summary>The plans built into the app, named by what an ordinary user wants out of them.</summary>
    public static string NameOf(Preset preset)
    {
        // "Maximum" alone could mean sound quality, so the build is named as what it does.
        var key = preset.Name + " (preset)";
        // Looks for a localised entry under the name plus the suffix first, then falls back to
        // translating the plain name, so a preset without the longer wording still gets a label.
        return L.Has(key) ? L.T(key) : L.T(preset.Name);
    }

    public bool IsPro => Preset.IsPro;

    /// <summary>
    /// A plan built in and Pulse Pro is needed. The card reads as adding that, on top of the work
    /// already done; a saved plan picks up where a pinned one left off, so it is never locked.
    /// </summary>
    public bool IsLocked { get; }

    /// <summary>
    /// How the applied tweaks from this plan are going, out of what a check could do here. Fixed
    /// items count in both, as they count in "Applied" on the same screen: a CPU that from the
    /// start limits itself is one as much as a power plan made the change.
    /// </summary>
    public double Percent => _total == 0 ? 0 : 100.0 * _on / _total;

    /// <summary>
    /// A locked preset is never complete, and neither is one with a total of zero. For example, 3
    /// of 3 on is complete only when the preset is unlocked.
    /// </summary>
    public bool IsComplete => !IsLocked && _total > 0 && _on == _total;

    /// <param name="on">How many of this plan's tweaks are on.</param>
    /// <param name="total">How many of them a check could do on this PC.</param>
    public void Show(int on, int total)
    {
        // Percent, IsComplete and ProgressText have no setters of their own, so Show raises them.
        // For example, Show(2, 5) gives a Percent of 40.
        _on = on;
        _total = total;
        OnPropertyChanged(nameof(Percent));
        OnPropertyChanged(nameof(IsComplete));
        OnPropertyChanged(nameof(ProgressText));
    }

    /// <summary>
    /// A zero total takes precedence over everything else. A locked preset shows only its size,
    /// such as "4 settings", with the singular for one. Otherwise the text reads "All on" or, for
    /// example, "2 of 5 on".
    /// </summary>
    public string ProgressText => _total == 0
        ? L.T("Nothing for this PC")
        : IsLocked
            ? _total == 1 ? L.T("1 setting") : L.F($"{_total} settings")
            : IsComplete ? L.T("All on") : L.F($"{_on} of {_total} on");

    /// <summary>The same icons the Games page uses, so the two strips read as one language.</summary>
    public string IconKey
    {
        get
        {
            // Any id not matched below, such as a saved plan, falls through to the bookmark icon.
            if (Preset.Id == "safe")
            {
                return "Icon.ShieldCheck";
            }

            if (Preset.Id == "gaming")
            {
                return "Icon.Gamepad";
            }

            if (Preset.Id == "maximum")
            {
                return "Icon.Bolt";
            }

            return Preset.Id == "battery" ? "Icon.Battery" : "Icon.Bookmark";
        }
    }

    public RelayCommand PickCommand { get; }

    /// <summary>
    /// Which plan the open check follows. A colour difference alone would not reach a screen
    /// reader, and picking one silently would hide what the card last did.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        // Set raises the change only when the value differs.
        set => Set(ref _isSelected, value);
    }
}

/// <summary>
/// One heading in the tweak list. The header and the rows it covers are separate items that sit
/// next to each other in an ItemsControl; WPF's own grouping lets the heading cover what was
/// asked for, so letting it do both at once measured the list at nothing and every row in it.
/// </summary>
public sealed class TweakGroupViewModel : ObservableObject
{
    /// <summary>
    /// Starts as an empty string rather than null, so a binding always has text before the owner
    /// sets a count.
    /// </summary>
    private string _countText = "";
    public TweakGroupViewModel(string title, string iconKey)
    {
        Title = title;
        IconKey = iconKey;
    }

    public string Title { get; }

    public string IconKey { get; }

    /// <summary>How many of this group's tweaks are already on, kept whole while the list is narrowed.</summary>
    public string CountText
    {
        get => _countText;
        set => Set(ref _countText, value);
    }
}

/*
 * Backs the optimizations page: it loads each tweak's live status from the engine into item view
 * models, shows them in a grouped, sorted and filtered view by tab and search words, and tracks
 * the pending set of switches to turn on or off. Presets and a saved custom selection re-check
 * switches silently, and UpdatePending then recounts what differs from the live state. Apply
 * confirms the pending set, reverts before applying on a worker thread, reports each result, and
 * reloads the page so the statuses are read again. Refresh must run before presets or commands do
 * anything useful, because it fills Tweaks.
 */
/// <summary>Turning the optimizations on and off.</summary>
public sealed class OptimizeViewModel : PageViewModel
{
    // The keys behind the tabs. "all", "pro" and "changed" are the ones that aren't a plain risk level.
    private const string AllTab = "all";
    private const string ProTab = "pro";
    private const string ChangedTab = "changed";

    /// <summary>
    /// Kept so UpdatePending can set this tab's count, which Refresh leaves out because it tracks
    /// edits rather than status.
    /// </summary>
    private readonly TabViewModel _changedTab;
    /// <summary>
    /// One group per category, created on first use and reused across refreshes so that unchanged
    /// items keep the same group instance.
    /// </summary>
    private readonly Dictionary<Category, TweakGroupViewModel> _groups = [];

    private readonly TweakGroupViewModel _unavailable = new(L.T("Not for this PC"), "Icon.Info");
    /// <summary>
    /// Search words split from SearchText; empty means no search, which the filter, ShowPresets and
    /// the empty-state flags all rely on.
    /// </summary>
    private string[] _words = [];
    private int _pendingCount;
    private string _pendingText = L.T("Nothing to apply");
    private PresetItem? _currentPreset;

    public ObservableCollection<PresetItem> Presets { get; } = [];

    public ObservableCollection<TweakItemViewModel> Tweaks { get; } = [];

    public ObservableCollection<string> Results { get; } = [];

    public OptimizeViewModel(MainViewModel main) : base(main)
    {
        AddTab(AllTab, L.T("All"));
        AddTab("safe", L.T("Safe"));
        AddTab("moderate", L.T("Moderate"));
        AddTab("advanced", L.T("Advanced"));
        AddTab(ProTab, "Pro");
        _changedTab = AddTab(ChangedTab, L.T("To apply"));

        // The filter reads SelectedTabKey and _words at evaluation time, so every change to either
        // needs TweaksView.Refresh() to take effect.
        TweaksView = CollectionViewSource.GetDefaultView(Tweaks);
        TweaksView.SortDescriptions.Add(new SortDescription(nameof(TweakItemViewModel.SortKey), ListSortDirection.Ascending));
        TweaksView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(TweakItemViewModel.Group)));
        TweaksView.Filter = o => o is TweakItemViewModel t && InTab(t, SelectedTabKey) && t.Matches(_words);

        // These predicates are only re-queried when UpdatePending calls
        // InvalidateRequerySuggested.
        ApplyCommand = new RelayCommand(Apply, () => !IsBusy && HasPending);
        DiscardCommand = new RelayCommand(Discard, () => !IsBusy && HasPending);
        SaveCustomCommand = new RelayCommand(SaveCustom, () => !IsBusy && Tweaks.Count > 0);
    }

    public override string Title => L.T("Optimize");
    public override string IconKey => "Icon.Optimize";

    /// <summary>
    /// Which tweaks a tab shows. <c>all</c> has no risk filter, <c>pro</c> shows
    /// what Pulse Pro protects regardless of risk, <c>changed</c> shows the
    /// unsaved edit set.
    /// </summary>
    private static bool InTab(TweakItemViewModel t, string tab) => tab switch
    {
        AllTab => true,
        ProTab => t.IsPro,
        ChangedTab => t.IsPending,
        _ => t.RiskKey == tab,
    };
    public override bool HasSearch => true;

    public ICollectionView TweaksView { get; }
    public bool HasResults => Results.Count > 0;

    public RelayCommand ApplyCommand { get; }
    public RelayCommand DiscardCommand { get; }
    public RelayCommand SaveCustomCommand { get; }

    public string PendingText
    {
        get => _pendingText;
        private set => Set(ref _pendingText, value);
    }

    public int PendingCount
    {
        get => _pendingCount;
        private set
        {
            // The dependent properties are raised only when Set reports a real change.
            if (!Set(ref _pendingCount, value)) return;
            OnPropertyChanged(nameof(HasPending));
            OnPropertyChanged(nameof(ApplyLabel));
        }
    }

    /// <summary>
    /// With 3 pending changes this reads "Apply 3"; with none it is plain "Apply".
    /// </summary>
    public string ApplyLabel => _pendingCount != 0 ? L.F($"Apply {_pendingCount}") : L.T("Apply");

    public bool HasPending => _pendingCount > 0;

    /// <summary>The preset tiles only on the <c>all</c> tab, and only while nothing is being searched for.</summary>
    public bool ShowPresets => SelectedTabKey == AllTab && _words.Length == 0;

    /// <summary>
    /// Shows the empty state only on the "to apply" tab with no search, so a search miss there
    /// shows the search message instead.
    /// </summary>
    public bool IsChangedEmpty => SelectedTabKey == ChangedTab && _words.Length == 0 && TweaksView.IsEmpty;
    public bool IsSearchEmpty => _words.Length > 0 && TweaksView.IsEmpty;
    public string SearchEmptyText => SelectedTabKey == AllTab
        ? L.F($"Nothing matches “{SearchText.Trim()}”.")
        : L.F($"Nothing on this tab matches “{SearchText.Trim()}”.");

    /// <summary>
    /// Every change is written to the settings straight away, so Apply later reads it from
    /// Host.Settings rather than from this page.
    /// </summary>
    public bool CreateRestorePoint
    {
        get => Host.Settings.CreateRestorePoint;
        set
        {
            Host.Settings.CreateRestorePoint = value;
            Host.SaveSettings();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Re-raises the property when the setting was changed by other code, since the getter reads
    /// the settings directly.
    /// </summary>
    public void NotifyRestorePoint() => OnPropertyChanged(nameof(CreateRestorePoint));

    protected override void OnTabChanged()
    {
        // Tab switches mark every item with Arrives true and searches mark it false, before the
        // view is refreshed.
        foreach (TweakItemViewModel t in Tweaks) t.Arrives = true;
        ShowList();
    }

    protected override void OnSearchChanged()
    {
        // For example, "  game  mode " gives ["game", "mode"], and a blank search gives an empty
        // array.
        _words = SearchText.Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (TweakItemViewModel t in Tweaks) t.Arrives = false;
        ShowList();
    }

    private void ShowList()
    {
        TweaksView.Refresh();
        Recount();
    }

    private void Recount()
    {
        CountGroups();

        // Raises the properties that depend on the tab, the search or an empty view once the
        // filter has been re-run.
        foreach (string p in (ReadOnlySpan<string>)[nameof(ShowPresets), nameof(IsChangedEmpty),
            nameof(IsSearchEmpty), nameof(SearchEmptyText)])
            OnPropertyChanged(p);
    }

    private void CountGroups()
    {
        foreach (TweakGroupViewModel group in _groups.Values)
        {
            // Repeats the view's filter by hand so each header counts only what is shown on the
            // current tab and search.
            List<TweakItemViewModel> shown = [.. Tweaks
                .Where(t => ReferenceEquals(t.Group, group) && InTab(t, SelectedTabKey) && t.Matches(_words))];

            // With 5 shown and 2 on this gives "2 of 5 on"; a group with nothing shown gets empty
            // text. The unavailable group is not in _groups, so it gets no count here.
            group.CountText = shown.Count == 0 ? "" : L.F($"{shown.Count(t => t.IsOn)} of {shown.Count} on");
        }
    }

    /// <summary>Tweaks that don't apply to this PC (e.g. hibernation on a desktop) are pooled into their own group.</summary>
    private TweakGroupViewModel GroupOf(TweakItemViewModel t)
    {
        if (t.IsUnavailable) return _unavailable;

        if (!_groups.TryGetValue(t.Tweak.Category, out TweakGroupViewModel? group))
        {
            // The first item seen in a category supplies the group's title and icon.
            group = new TweakGroupViewModel(t.CategoryText, t.IconKey);
            _groups[t.Tweak.Category] = group;
        }
        return group;
    }

    /// <summary>
    /// Loads the detail lines off the UI thread. A detail is best effort: a failed read only costs the
    /// text under one switch, so it is logged and left out rather than surfaced as an error.
    /// </summary>
    private Task<IReadOnlyList<TweakDetail>> Describe(Tweak tweak) => Task.Run(() =>
    {
        // Runs on a worker thread, and a failure gives an empty list rather than a faulted task.
        try { return tweak.Describe(Host.Engine.System); }
        catch (Exception ex)
        {
            Log.Warn("The details of " + tweak.Id + " could not be read.", ex);
            return [];
        }
    });

    protected override void Refresh()
    {
        RunBusy(L.T("Checking current settings"), async () =>
        {
            License license = Host.License;
            // Status reads run on a worker thread so the UI stays responsive while each tweak is
            // checked.
            List<TweakStatus> statuses = await Task.Run(() => Host.Optimizations.Select(Host.Engine.GetStatus).ToList());

            // Reuse the items while the list is compatible; create fresh ones whenever it isn't (first time,
            // or if the set of tweaks or their locking ever differs).
            bool reuse = Tweaks.Count == statuses.Count
                && Tweaks.Zip(statuses).All(p => p.First.Tweak.Id == p.Second.Tweak.Id && p.First.IsLocked == (p.Second.Tweak.IsPro && !license.IsPro));

            bool recategorized = false;

            if (!reuse) Tweaks.Clear();

            for (int i = 0; i < statuses.Count; i++)
            {
                TweakStatus status = statuses[i];

                // Reused items keep their position index; new ones get i, which matches the
                // engine's order.
                TweakItemViewModel item = reuse ? Tweaks[i] : new TweakItemViewModel(
                    status.Tweak,
                    i,
                    locked: status.Tweak.IsPro && !license.IsPro,
                    laptop: Host.Device.IsLaptop,
                    changed: UpdatePending,
                    describe: Describe);
                item.CanTurnOff = status.CanTurnOff;
                item.State = status.State;
                item.Note = status.Note;

                // A partly applied tweak counts as checked, so its switch shows as on.
                item.SetCheckedSilently(status.State is TweakState.Applied or TweakState.Active or TweakState.Partial);

                TweakGroupViewModel group = GroupOf(item);
                if (!ReferenceEquals(item.Group, group))
                {
                    item.Group = group;
                    recategorized = true;
                }

                if (!reuse) Tweaks.Add(item);
            }

            foreach (TabViewModel tab in Tabs)
                if (tab.Key != ChangedTab) tab.Count = Tweaks.Count(t => InTab(t, tab.Key));

            // ShowTiles clears the selected preset, so it has to run before UpdatePending, which
            // would otherwise compare against a stale preset.
            ShowTiles();
            UpdatePending();

            // A reused list only needs a full refresh when grouping changed or the changed tab's
            // membership may have moved; otherwise only the counts and flags are redone.
            if (reuse && (recategorized || SelectedTabKey == ChangedTab)) ShowList();
            else Recount();
        }, startMessage: false);
    }

    private void ShowTiles()
    {
        License license = Host.License;

        List<Preset> all = [.. Host.Presets];
        // The custom tile appears only when a saved selection exists, and it is never Pro.
        if (Host.Settings.CustomPreset.Count > 0)
            all.Add(new Preset("custom", "My preset", "The selection you saved.", false, DeviceScope.Any, Host.Settings.CustomPreset));

        // Tiles are rebuilt only when the preset list, its locking or its tweak ids differ, so
        // existing tiles are kept otherwise.
        if (Presets.Count != all.Count
            || !Presets.Zip(all).All(p =>
                    p.First.Preset.Id == p.Second.Id
                    && p.First.IsLocked == (p.Second.IsPro && !license.IsPro)
                    && p.First.Preset.TweakIds.SequenceEqual(p.Second.TweakIds)))
        {
            Presets.Clear();
            foreach (Preset p in all) Presets.Add(new PresetItem(p, locked: p.IsPro && !license.IsPro, pick: Pick));
        }

        foreach (PresetItem p in Presets)
        {
            HashSet<string> wanted = [.. p.Preset.TweakIds];

            // Contribution counts that *fit* — a tile whose count exceeds what this PC can run looks
            // broken.
            List<TweakItemViewModel> relevant = [.. Tweaks.Where(t =>
                wanted.Contains(t.Tweak.Id)
                && !t.IsUnavailable && !t.IsHarmful
                && (p.IsLocked || !t.IsLocked))];

            p.Show(relevant.Count(t => t.IsOn), relevant.Count);
            p.IsSelected = false;
        }

        _currentPreset = null;
    }

    private void Pick(PresetItem item)
    {
        if (item.IsLocked)
        {
            Dialogs.Info(L.F($"{item.Name} is a Pro preset"), L.T("It unlocks with Pulse Pro."));
            return;
        }

        // Only the picked tile stays selected. UpdatePending keeps it that way while the switches
        // still match.
        foreach (PresetItem p in Presets) p.IsSelected = p == item;
        _currentPreset = item;

        HashSet<string> ids = [.. item.Preset.TweakIds];
        // Locked or otherwise fixed switches are left as they are, and MatchesPreset ignores them
        // the same way. A partly-on tweak the preset names is queued to be finished.
        foreach (TweakItemViewModel tweak in Tweaks.Where(t => t.CanToggle))
            tweak.SetCheckedSilently(IsWanted(tweak, ids), toggled: tweak.State == TweakState.Partial && ids.Contains(tweak.Tweak.Id));

        // The changed tab filters on the pending state; CollectionViewSource only re-evaluates its
        // Filter on Refresh(), so without this that tab's membership stays frozen on screen.
        UpdatePending();
        if (SelectedTabKey == ChangedTab) ShowList();
    }

    /// <summary>Tweaks that stay as they are whatever preset is picked: on before Pulse, partly on, or locked and on.</summary>
    private static bool Stays(TweakItemViewModel t) => t.State is TweakState.Active or TweakState.Partial || (t.IsLocked && t.IsOn);

    /// <summary>Whether a preset wants this tweak switched on.</summary>
    private static bool IsWanted(TweakItemViewModel t, HashSet<string> ids) =>
        !t.IsHarmful && (ids.Contains(t.Tweak.Id) || Stays(t));

    private void Discard()
    {
        // Puts every switch back to its live state, which leaves nothing pending.
        foreach (TweakItemViewModel t in Tweaks) t.SetCheckedSilently(t.IsOn || t.State == TweakState.Partial);
        UpdatePending();
        // This only puts the state back rather than acting on it, so there is nothing to confirm.
        if (SelectedTabKey == ChangedTab) ShowList();
    }

    private void UpdatePending()
    {
        // WillApply and WillRevert are counted separately so the text can say what happens in each
        // direction.
        int apply = Tweaks.Count(t => t.WillApply);
        int revert = Tweaks.Count(t => t.WillRevert);

        PendingCount = apply + revert;
        _changedTab.Count = apply + revert;
        OnPropertyChanged(nameof(IsChangedEmpty));
        // For example, 2 to apply and 1 to revert gives "2 to turn on, 1 to turn off".
        PendingText = (apply, revert) switch
        {
            (0, 0) => L.T("Nothing to apply"),
            (0, _) => L.F($"{revert} to turn off"),
            (_, 0) => L.F($"{apply} to turn on"),
            _ => L.F($"{apply} to turn on, {revert} to turn off"),
        };

        // Once the selection stops matching the preset, its tile is no longer the selected one.
        if (_currentPreset != null && !MatchesPreset(_currentPreset))
        {
            _currentPreset.IsSelected = false;
            _currentPreset = null;
        }

        // Makes WPF re-query the commands' CanExecute, which depends on HasPending.
        CommandManager.InvalidateRequerySuggested();
    }

    private bool MatchesPreset(PresetItem p)
    {
        HashSet<string> ids = [.. p.Preset.TweakIds];

        // Only switches that can be toggled take part, matching what Pick changes.
        return Tweaks.Where(t => t.CanToggle).All(t => t.IsChecked == IsWanted(t, ids));
    }

    private async void Apply()
    {
        // Both lists are taken before the confirmation dialog, so the batch that runs is exactly
        // the one shown in it.
        List<Tweak> toApply = [.. Tweaks.Where(t => t.WillApply).Select(t => t.Tweak)];
        List<Tweak> toRevert = [.. Tweaks.Where(t => t.WillRevert).Select(t => t.Tweak)];

        // Only high-risk tweaks being turned on are called out as advanced.
        List<string> risky = [.. toApply
            .Where(t => t.Risk == Risk.Advanced)
            .Select(t => "• " + L.T(t.Name))];

        int total = toApply.Count + toRevert.Count;
        string message = PendingText + ".";
        if (toApply.Count > 0) message += "\n\n" + L.T("Everything that is turned on is recorded and can be undone from the change log.");

        // Turning off a locked tweak is listed because the user cannot turn it back on without
        // Pro.
        List<string> locked = [.. Tweaks.Where(t => t.WillRevert && t.IsLocked).Select(t => "• " + t.Name)];
        if (locked.Count > 0) message += "\n\n" + L.T("These need Pro to be turned on again:") + "\n" + string.Join("\n", locked);
        if (risky.Count > 0) message += "\n\n" + L.T("Advanced changes included:") + "\n" + string.Join("\n", risky);

        string confirmLabel = total == 1 ? L.T("Apply 1 change?") : L.F($"Apply {total} changes?");
        if (!Dialogs.Confirm(confirmLabel, message, L.T("Apply"))) return;

        await RunBusy(L.T("Applying changes"), async () =>
        {
            // Revert first, then apply — reversing this order would let an apply-set
            // tweak be rolled back by a revert-set tweak that touches the same setting.
            (BatchResult reverted, BatchResult applied) = await Task.Run(() =>
                (Host.Engine.Revert(toRevert.Select(t => t.Id).ToList()),
                 Host.Engine.Apply(toApply.Select(t => t.Id).ToList(), Host.License, Host.Settings.CreateRestorePoint)));

            Results.Clear();
            // The restore point message, when there is one, comes first, followed by the reverts
            // and then the applies, in engine order.
            if (applied.RestorePoint is { } restorePoint) Results.Add(restorePoint.Message);

            List<OperationResult> all = [.. reverted.Results, .. applied.Results];
            foreach (OperationResult r in all)
            {
                string name = NameOf(r);
                Results.Add(r.Success ? L.F($"Done: {name}. {r.Message}") : L.F($"Failed: {name}. {r.Message}"));
            }
            OnPropertyChanged(nameof(HasResults));

            List<OperationResult> failures = [.. all.Where(r => !r.Success)];
            // Skipped results are successes that did nothing, so they are left out of the
            // "Applied" count.
            int appliedCount = all.Count(r => r.Success && !r.Skipped);
            if (failures.Count > 0)
            {
                Dialogs.Error(
                    failures.Count == 1 ? L.T("1 change failed") : L.F($"{failures.Count} changes failed"),
                    string.Join("\n", failures.Select(r => "• " + NameOf(r) + ": " + r.Message)));
            }
            else
            {
                // A restart note wins over a sign-out note when results need both.
                string followUp =
                    all.Any(r => r.TakesEffect == TakesEffect.AfterRestart) ? L.T("Some take effect after a restart.")
                    : all.Any(r => r.TakesEffect == TakesEffect.AfterSignOut) ? L.T("Some take effect after you sign out.")
                    : "";
                Dialogs.Info(appliedCount == 1 ? L.T("Applied 1 change") : L.F($"Applied {appliedCount} changes"), followUp);
            }

            // Both pages are marked stale so that they reload before they are next shown.
            Main.ChangeLog.MarkStale();
            // The next scan should see the settings this page just changed.
            Main.Diagnosis.MarkStale();
        });

        // Runs after the busy block ends, so the page reloads the live statuses and clears the
        // pending edits.
        MarkStale();
        Load();
    }

    /// <summary>
    /// Falls back to the raw id when the engine no longer knows the tweak.
    /// </summary>
    private string NameOf(OperationResult r) => Host.Engine.Find(r.Id)?.Name is { } n ? L.T(n) : r.Id;

    private void SaveCustom()
    {
        // Saves only checked switches that can be toggled, which is the same set that Pick later
        // rewrites.
        Host.Settings.CustomPreset = [.. Tweaks.Where(t => t.IsChecked && t.CanToggle).Select(t => t.Tweak.Id)];
        Host.SaveSettings();
        // Rebuilds the tiles so that "My preset" appears or updates at once; this also clears the
        // selected preset.
        ShowTiles();

        Dialogs.Info(L.T("My preset saved"), L.T("Pick it any time to return to this selection."));
    }
}
