/*
 * Two view models live here. ChangeLogViewModel renders the engine journal as rows, newest first
 * and grouped by day, and filters them by tab with live filtering, so reverting a row on the
 * Active tab lets it fold away after a short hold. Refresh either re-syncs the existing rows in
 * place, when the journal lists the same change sets in the same order, or rebuilds the list while
 * reusing row objects. Reverts confirm first, run the engine call off the UI thread inside
 * RunBusy, then mark this page and the pages that show the PC's state as stale.
 * CleanupItemViewModel wraps one CleanupTarget: selection is reported through a callback, and scan
 * results arrive through SetScan, which re-raises every text derived from them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using Pulse.Core;
using Pulse.Core.Cleanup;
using Pulse.Core.Engine;

namespace Pulse.App;

/// <summary>
/// What has been done to this PC.
///
/// Every change any part of Pulse made is listed here, newest first, with
/// Revert beside it. This list is not a summary of intentions. It is the
/// journal (<see cref="Core.Engine.ChangeSet"/>), rendered.
///
/// A change leaves the Active tab when it is reverted, and only then. Nothing
/// moves on its own and nothing is dismissed: that is the point of a change
/// log, and the hold before a change goes is there to show that nothing is
/// about to be taken away.
///
/// Nothing is held under Reduce motion: that switch is the one that promises
/// nothing is animated.
/// </summary>
public sealed class ChangeLogViewModel : PageViewModel
{
    /// <summary>
    /// One row per journal change set, in the order Refresh builds them: newest AppliedAt first.
    /// Row objects are reused across rebuilds, keyed by their change set reference.
    /// </summary>
    public ObservableCollection<ChangeItemViewModel> Items { get; } = new();

    /// <summary>When each change was made and when it was reverted, oldest first.</summary>
    public IReadOnlyList<ChangeLogEvent> History { get; private set; } = Array.Empty<ChangeLogEvent>();

    public ChangeLogViewModel(MainViewModel main) : base(main)
    {
        // The keys "all", "active" and "reverted" are the strings the filter and the tab-dependent
        // texts compare SelectedTabKey against, so they have to stay identical.
        _allTab = AddTab("all", L.T("All"));
        _activeTab = AddTab("active", L.T("Active"));
        _revertedTab = AddTab("reverted", L.T("Reverted"));

        ItemsView = CollectionViewSource.GetDefaultView(Items);
        // A held row passes the Active filter even after it stops being active, so a row just
        // reverted there stays visible during its hold. For example, with IsActive false and
        // IsHeld true it is still shown until Leave clears IsHeld. The same row already passes the
        // Reverted filter.
        ItemsView.Filter = o => o is ChangeItemViewModel item && SelectedTabKey switch
        {
            "active" => item.IsActive || item.IsHeld,
            "reverted" => !item.IsActive,
            _ => true,
        };
        // Rows are grouped under their Day value, so a day heading appears once above that day's
        // changes.
        ItemsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ChangeItemViewModel.Day)));

        // This list has no refresh button: it is a journal, and it is updated by
        // writing to it.
        //
        // Live filtering is what makes the Active tab leave a row: reverting is a
        // change to the row, and the row re-checks its place.
        if (ItemsView is ICollectionViewLiveShaping shaping && shaping.CanChangeLiveFiltering)
        {
            // Both properties are listed because the Active filter reads both. Without IsHeld,
            // clearing the hold would not remove the row. If the view cannot filter live, rows
            // only move when ItemsView.Refresh is called.
            shaping.LiveFilteringProperties.Add(nameof(ChangeItemViewModel.IsActive));
            shaping.LiveFilteringProperties.Add(nameof(ChangeItemViewModel.IsHeld));
            shaping.IsLiveFiltering = true;
        }

        ItemsView.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsTabEmpty));

        // The row arrives as the command parameter. The command is disabled while the page is busy
        // and for rows whose CanRevert is false.
        RevertCommand = new RelayCommand(
            o => { if (o is ChangeItemViewModel item) RevertOne(item); },
            o => !IsBusy && o is ChangeItemViewModel item && item.CanRevert);

        // The command is enabled only while at least one row can still be reverted.
        RevertAllCommand = new RelayCommand(RevertAll, () => !IsBusy && Items.Any(i => i.CanRevert));

        OpenOptimizeCommand = new RelayCommand(() => Main.Navigate(Main.Optimize));

        // The same command is offered as the page's primary action, so its enabled state follows
        // RevertAllCommand.
        AddAction(L.T("Revert everything"), RevertAllCommand, "Icon.Undo", primary: true);
    }

    /// <summary>
    /// Kept so that Refresh can write each tab's count.
    /// </summary>
    private readonly TabViewModel _allTab;
    private readonly TabViewModel _activeTab;
    private readonly TabViewModel _revertedTab;

    public override string Title => L.T("Change log");
    public override string RailTitle => L.T("Change log@rail");
    public override string IconKey => "Icon.History";

    public ICollectionView ItemsView { get; }

    public RelayCommand RevertCommand { get; }
    public RelayCommand RevertAllCommand { get; }
    public RelayCommand OpenOptimizeCommand { get; }

    public bool IsEmpty => Items.Count == 0;
    public bool HasItems => Items.Count > 0;
    /// <summary>
    /// True only when the journal has rows but the current tab filters them all out, so an empty
    /// journal and an empty tab never claim the same screen.
    /// </summary>
    public bool IsTabEmpty => Items.Count > 0 && ItemsView.IsEmpty;

    /// <summary>
    /// Counts the whole list whatever tab is shown. A held row that has been reverted is no longer
    /// counted.
    /// </summary>
    public int ActiveCount => Items.Count(i => i.IsActive);

    /// <summary>What the whole list adds up to, before a tab is applied.</summary>
    public string Summary => ActiveCount switch
    {
        0 when Items.Count > 0 => L.T("Nothing is changed right now. This PC is as it was before Pulse."),
        0 => "",
        1 => L.T("1 change is active."),
        var n => L.F($"{n} changes are active."),
    };

    public string Lede => ActiveCount > 0
        ? L.T(" Each entry lists what it replaced, and Revert puts exactly that back.")
        : L.T(" The log keeps what each change had replaced.");

    /// <summary>
    /// The All tab lets every row through, so when IsTabEmpty is true the non-Reverted wording in
    /// practice applies to the Active tab.
    /// </summary>
    public string TabEmptyTitle => SelectedTabKey == "reverted"
        ? L.T("Nothing has been reverted")
        : L.T("Nothing is changed right now");

    /// <summary>
    /// On the Reverted tab the text counts every row, since all of them are still active. With 3
    /// rows it reads "All 3 changes Pulse made are still active." followed by the sentence about
    /// reverted changes staying in the log.
    /// </summary>
    public string TabEmptyText => SelectedTabKey != "reverted"
        ? L.T("Every change in the log has been reverted. They are listed on the Reverted tab with what each one had replaced.")
        : (Items.Count == 1 ? L.T("The 1 change Pulse made is still active.") : L.F($"All {Items.Count} changes Pulse made are still active."))
          + L.T(" A change you revert stays in the log, so you can see what was done and what was undone.");

    /// <summary>Where the change log is, for the copy that says it is plain text on purpose.</summary>
    public string JournalPath => PulsePaths.JournalFile;

    // An earlier change log that could not be read is left on disk beside the
    // journal, so nothing recorded in it is lost. The changes in it cannot be
    // reverted from here and are not listed among the changes above.
    private string _journalProblem = "";
    public string JournalProblem
    {
        get => _journalProblem;
        // HasJournalProblem is raised only when Set reports an actual change.
        private set { if (Set(ref _journalProblem, value)) OnPropertyChanged(nameof(HasJournalProblem)); }
    }
    public bool HasJournalProblem => _journalProblem.Length > 0;

    protected override void OnTabChanged()
    {
        // A change only ever leaves the Active tab when it is reverted, and
        // changing tabs does not revert anything: the changes are still there,
        // filtered out of view. So the hold is dropped here rather than a row
        // still folding away on a tab it no longer belongs on.
        foreach (var item in Items) { item.IsHeld = false; item.IsLeaving = false; }
        // Re-running the filter without the hold makes rows that no longer belong to the new tab
        // disappear at once.
        RefreshView();
    }

    protected override void Refresh()
    {
        // Sorting newest first matches the order of Items, so the two lists can be compared
        // position by position.
        var ordered = Host.Engine.Journal.All.OrderByDescending(s => s.AppliedAt).ToList();

        // When this page is showing the same changes as the journal, in the same
        // order, it takes the change that has just gone from Active on the
        // strength of the record. Anything else is rebuilt.
        var rebuild = ordered.Count != Items.Count
            || !ordered.Zip(Items).All(p => ReferenceEquals(p.First, p.Second.Change));

        // Here the rows are only re-synced. The hold is offered only on the Active tab with motion
        // enabled. A row for which Sync returns true and that is held afterwards starts its timed
        // exit through Leave.
        if (!rebuild)
        {
            var hold = SelectedTabKey == "active" && Motion.Enabled;
            foreach (var item in Items)
                if (item.Sync(hold) && item.IsHeld)
                    Leave(item);
        }
        else
        {
            // Rows that already exist keep their object and are re-synced without a hold. Only
            // change sets new to this page get a fresh row, which is given the engine's lookup for
            // the set's RefId.
            var existing = Items.ToDictionary(i => i.Change);
            Items.Clear();
            foreach (var set in ordered)
            {
                if (!existing.TryGetValue(set, out var item))
                    item = new ChangeItemViewModel(set, Host.Engine.Find(set.RefId));
                else
                    item.Sync(false);

                // Nothing is held when the rows are reloaded from scratch: this is
                // the branch taken when the list of changes itself is different,
                // such as when a change is made.
                item.IsHeld = item.IsLeaving = false;
                Items.Add(item);
            }

            // This re-applies the filter and grouping to the rebuilt collection.
            ItemsView.Refresh();
        }

        // Reverted is derived as total minus active. For example, 5 rows with 2 active give All 5,
        // Active 2 and Reverted 3.
        _allTab.Count = Items.Count;
        _activeTab.Count = ActiveCount;
        _revertedTab.Count = Items.Count - ActiveCount;

        // The disk is checked again on every refresh, so a kept unreadable journal shows up
        // without restarting.
        JournalProblem = FindJournalProblem();

        // One instant per state change: a change made, and a change reverted.
        // For an active one the reverted end is still ahead, so only the first
        // instant is the record's.
        History = Items
            .SelectMany(i => i.Change.RevertedAt is { } reverted
                ? new[] { new ChangeLogEvent(i.Change.AppliedAt.LocalDateTime, +1), new ChangeLogEvent(reverted.LocalDateTime, -1) }
                : new[] { new ChangeLogEvent(i.Change.AppliedAt.LocalDateTime, +1) })
            .OrderBy(e => e.At)
            .ToList();

        // History pairs +1 at each apply with −1 at each revert, ordered by time, so a running sum
        // gives how many changes were active at each instant. For example, A is applied at 10:00
        // and reverted at 11:00, and B is applied at 10:30: the events are +1, +1, −1, with
        // running totals 1, 2, 1.
        OnPropertyChanged(nameof(History));
        // These properties are computed and have no setters, so every binding reading them is told
        // here after the rows change.
        OnPropertyChanged(nameof(Lede));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(ActiveCount));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(TabEmptyText));
        OnPropertyChanged(nameof(IsTabEmpty));
    }

    /// <summary>
    /// The tab-dependent texts are re-raised alongside the filter, because they read SelectedTabKey
    /// and the filtered view.
    /// </summary>
    private void RefreshView()
    {
        ItemsView.Refresh();
        OnPropertyChanged(nameof(TabEmptyTitle));
        OnPropertyChanged(nameof(TabEmptyText));
        OnPropertyChanged(nameof(IsTabEmpty));
    }

    /// <summary>
    /// The exit takes three timed steps: a 520 ms hold, a 260 ms fold, and 200 ms more before the
    /// leaving state clears, about 980 ms in all. Each await hands control back, so the hold can be
    /// dropped by a tab change or a rebuild in between.
    /// </summary>
    private async void Leave(ChangeItemViewModel item)
    {
        await Task.Delay(HoldMs);

        // The hold may have been dropped in the meantime (the tab was changed
        // or the rows were reloaded), and a row that is no longer held has
        // nothing left to do.
        if (!item.IsHeld) return;

        // IsLeaving is set while the row is still held and therefore still visible, so the view
        // can fold it before the filter removes it.
        item.IsLeaving = true;
        await Task.Delay(FoldMs);

        // The row has folded away: the hold is dropped first, and the leaving
        // state a moment later, once the list has settled.
        item.IsHeld = false;
        // Clearing IsHeld lets live filtering take the row off the Active tab. IsLeaving stays set
        // for another 200 ms after that.
        await Task.Delay(200);
        item.IsLeaving = false;
    }

    /// <summary>
    /// Together these give the timings used by Leave, both in milliseconds.
    /// </summary>
    private const int HoldMs = 520;
    private const int FoldMs = 260;

    // An unreadable journal is kept under a name starting with the journal
    // file's own, so that is all this screen has to look for.
    private static string FindJournalProblem()
    {
        // The search looks for files named "<journal file name>.unreadable-*" next to the journal
        // and reports the one whose name sorts last. Any IO or access error yields an empty text,
        // so the page shows no problem rather than failing.
        try
        {
            var dir = Path.GetDirectoryName(PulsePaths.JournalFile);
            // With no folder, or a folder that does not exist, there is nothing to report.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return "";

            var name = Path.GetFileName(PulsePaths.JournalFile) + ".unreadable-";
            var kept = Directory.EnumerateFiles(dir, name + "*")
                                .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase)
                                .FirstOrDefault();
            return kept is null ? "" : L.F($"An earlier change log could not be read, so the changes in it are not listed here and cannot be reverted from this screen. Nothing was deleted: the file is kept as {kept}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    private void RevertOne(ChangeItemViewModel item)
    {
        // Cancelling the confirmation leaves everything untouched, and no busy state is entered.
        if (!Dialogs.Confirm(L.T("Revert this change?"),
                               L.F($"{item.Title}\n\nThe settings go back to what they were before it."),
                               L.T("Revert")))
            return;

        RunBusy(L.T("Reverting"), async () =>
        {
            // The engine call runs on a thread-pool thread. The dialogs and AfterRevert come after
            // the await.
            var result = await Task.Run(() => Host.Engine.RevertChangeSet(item.Change.Id));

            if (result.Success)
                Dialogs.Info(L.T("Reverted"), item.Title);
            else
                Dialogs.Error(L.T("The change could not be reverted"), result.Message);

            // This runs whether the revert succeeded or not, so the pages reread the journal
            // either way.
            AfterRevert();
        });
    }

    private void RevertAll()
    {
        // The count is taken before the dialog only for its wording. The engine decides what is
        // actually reverted.
        var count = ActiveCount;
        if (!Dialogs.Confirm(
                L.T("Revert everything?"),
                count == 1
                    ? L.T("Undo the 1 active change, newest first, and put this PC back the way it was before Pulse.")
                    : L.F($"Undo all {count} active changes, newest first, and put this PC back the way it was before Pulse."),
                L.T("Revert everything"), destructive: true))
            return;

        RunBusy(L.T("Reverting everything"), async () =>
        {
            // One dialog sums up the whole batch. On failure it lists one bulleted message per
            // failed result, and success is reported only when Failed is zero.
            var result = await Task.Run(Host.Engine.RevertAll);

            if (result.Failed > 0)
                Dialogs.Error(
                    result.Failed == 1 ? L.T("1 change could not be reverted") : L.F($"{result.Failed} changes could not be reverted"),
                    string.Join("\n", result.Results.Where(x => !x.Success).Select(x => "• " + x.Message)));
            else
                Dialogs.Info(L.T("Everything reverted"), L.T("Some settings take full effect after a restart."));

            AfterRevert();
        });
    }

    // What every revert does besides its own: this page and the pages that
    // show what is changed on this PC are marked to be read again.
    private void AfterRevert()
    {
        // Marking stale does not reload anything here. Each page marked this way is read again
        // later.
        MarkStale();
        Main.Optimize.MarkStale();
        Main.Startup.MarkStale();
        Main.Games.MarkStale();
        Main.Diagnosis.MarkStale();
    }
}

/// <summary>
/// One disk-cleanup location as a row: its selection, its measuring and scan state, and the
/// readouts built from its size and file count.
/// </summary>
public sealed class CleanupItemViewModel : ObservableObject
{
    /// <summary>
    /// The initial selection is written to the field directly, so the changed callback is not
    /// invoked during construction.
    /// </summary>
    public CleanupItemViewModel(CleanupTarget target, Action changed)
    {
        _changed = changed;
        _isSelected = target.DefaultSelected;
        Target = target;
    }

    private readonly Action _changed;

    public CleanupTarget Target { get; }
    public string Name => L.T(Target.Name);
    public string Description => L.T(Target.Description);
    public bool IsRecycleBin => Target.IsRecycleBin;

    /// <summary>
    /// Any id not listed here falls back to the folder icon.
    /// </summary>
    public string IconKey => Target.Id switch
    {
        "usertemp" => "Icon.File",
        "wintemp" => "Icon.Window",
        "updatecache" => "Icon.Download",
        "deliveryopt" => "Icon.Network",
        "crashdumps" => "Icon.Warning",
        "shadercache" => "Icon.Gpu",
        "thumbcache" => "Icon.Image",
        "recyclebin" => "Icon.Trash",
        _ => "Icon.Folder",
    };

    /// <summary>
    /// What goes missing when this is cleared, in plain words. Deliberately
    /// not a risk level: what it costs in speed or effort is not Cleanup's to
    /// say. This is about data.
    /// </summary>
    public string IfDeleted => Target.Id switch
    {
        "usertemp" or "wintemp" or "updatecache" or "deliveryopt" => L.T("Nothing is lost"),
        "crashdumps" => L.T("Details are lost"),
        "shadercache" => L.T("Games rebuild it"),
        "thumbcache" => L.T("Rebuilds itself"),
        _ => Target.IsRecycleBin ? L.T("Gone for good") : "",
    };

    /// <summary>
    /// The recycle bin is checked first, so it reads "Permanent" whatever its id. Only
    /// "shadercache" reads "Caution", and every other target reads "None".
    /// </summary>
    public string Cost => Target.IsRecycleBin ? "Permanent" : Target.Id == "shadercache" ? "Caution" : "None";

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // The callback fires only when the value actually changes, so setting the same value twice
        // notifies once.
        set { if (Set(ref _isSelected, value)) _changed(); }
    }

    /// <summary>
    /// These two fields are written only by SetScan, which raises their properties by hand.
    /// </summary>
    private long _bytes;
    public long Bytes => _bytes;

    private int _files;
    public int Files => _files;

    private bool _isScanned;
    /// <summary>
    /// Only SetScan sets this, and always to true, so nothing in this class returns an item to
    /// unscanned.
    /// </summary>
    public bool IsScanned { get => _isScanned; private set => Set(ref _isScanned, value); }

    // Empty is a result, not an absence, and it is shown as one. An item that had
    // nothing in it would look the same as an item that was never measured unless
    // this is said.
    public bool IsEmpty => _isScanned && _files == 0;

    // An item with nothing to delete cannot be ticked: a page full of ticked
    // boxes over empty items looks like a page that did not load rather than
    // one that found nothing.
    public bool CanTick => !IsEmpty;

    private bool _isMeasuring;

    // Until an item is measured there is nothing to settle on: it is Waiting,
    // and then Measuring.
    //
    // Notifying every state the rows read: they compose into one sentence each,
    // so any one changing has to repeat the whole thing.
    public bool IsMeasuring
    {
        get => _isMeasuring;
        set
        {
            // The dependent texts are re-raised only when the value really changed.
            if (!Set(ref _isMeasuring, value)) return;
            OnPropertyChanged(nameof(IsSettled));
            OnPropertyChanged(nameof(IsWaiting));
            OnPropertyChanged(nameof(FilesText));
            OnPropertyChanged(nameof(CountText));
        }
    }

    /// <summary>
    /// An item that is scanned and still marked as measuring is neither settled nor waiting.
    /// </summary>
    public bool IsSettled => _isScanned && !_isMeasuring;
    public bool IsWaiting => !_isScanned && !_isMeasuring;

    // Marks the item that is about to go.
    private bool _isHot ;
    public bool IsHot
    {
        get => _isHot;
        set => Set(ref _isHot, value);
    }

    /// <summary>
    /// Size as a measured column would read it: the number in the manner of
    /// size readouts elsewhere, "0" for an item with nothing in it, and "–"
    /// where no reading exists yet.
    /// </summary>
    public string SizeNumber => _isScanned
        ? _files == 0
            ? "0"
            : Fmt.Size(_bytes).Split(' ')[0]
        : "–";

    // What the readout is measured in: "KB", "GB" and so on, and "" where
    // there is no reading or nothing to count. Its own column, so the number
    // and the count keep their own columns and their digits line up.
    public string SizeUnit => _isScanned && _files != 0 ? Fmt.Size(_bytes).Split(' ')[1] : "";

    // The file count on its own, as one text.
    public string FilesText => _isMeasuring && !_isScanned
        ? L.T("Measuring")
        : !_isScanned
            ? L.T("Not scanned")
            : _files == 0
                ? L.T("Nothing here")
                : _files == 1
                    ? IsRecycleBin ? L.T("1 item") : L.T("1 file")
                    : IsRecycleBin
                        ? L.F($"{_files:N0} items")
                        : L.F($"{_files:N0} files");

    // Without the size: just the number of what would be deleted.
    public string CountText => _isMeasuring && !_isScanned
        ? L.T("Measuring")
        : _isScanned
            ? _files == 0 ? L.T("Nothing here") : $"{_files:N0}"
            : L.T("Not scanned");

    /// <summary>
    /// For a measured item with files this is the formatted size, a comma, then FilesText. For
    /// example, 12 files read as "…, 12 files", and 1 recycle-bin entry reads as "…, 1 item".
    /// </summary>
    public string SizeText => !_isScanned
        ? L.T("Not scanned")
        : _files == 0
            ? L.T("Nothing here")
            : Fmt.Size(_bytes) + ", " + FilesText;

    private double _share;
    /// <summary>
    /// Share is set from outside and nothing in this class derives from it.
    /// </summary>
    public double Share { get => _share; set => Set(ref _share, value); }

    private long _freed;
    public long FreedBytes => _freed;
    public bool HasFreed => _freed > 0;
    public string FreedText => _freed <= 0 ? "" : L.F($"Freed {Fmt.Size(_freed)}");

    /// <summary>
    /// An unchanged value raises nothing. FreedText stays empty for zero or negative amounts.
    /// </summary>
    public void SetFreed(long bytes)
    {
        if (_freed == bytes) return;
        _freed = bytes;
        OnPropertyChanged(nameof(FreedBytes));
        OnPropertyChanged(nameof(HasFreed));
        OnPropertyChanged(nameof(FreedText));
    }

    public void Toggle()
    {
        // An empty scanned item ignores the toggle. An unscanned item can still be toggled.
        if (CanTick)
            IsSelected = !IsSelected;
    }

    /// <summary>
    /// The fields are written before any notification, so every property raised below already reads
    /// the new values. Zero files give IsEmpty true, CanTick false, SizeNumber "0" and SizeUnit "".
    /// IsMeasuring is left as it is, but FilesText and CountText stop showing "Measuring" once the
    /// item is scanned.
    /// </summary>
    public void SetScan(long bytes, int files)
    {
        _bytes = bytes;
        _files = files;
        IsScanned = true;
        OnPropertyChanged(nameof(Bytes));
        OnPropertyChanged(nameof(Files));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CanTick));
        OnPropertyChanged(nameof(IsSettled));
        OnPropertyChanged(nameof(IsWaiting));
        OnPropertyChanged(nameof(SizeNumber));
        OnPropertyChanged(nameof(SizeUnit));
        OnPropertyChanged(nameof(FilesText));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(SizeText));
    }
}
