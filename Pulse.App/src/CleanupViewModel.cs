/*
 * Backs the Cleanup page: one item per host cleanup target is built once, and every figure on the
 * page is worked out from those items' sizes, file counts and ticks. A scan measures the targets
 * one after another on background tasks and recomputes totals and shares after each one, so the
 * page fills in as results arrive. UpdateTotals is the point every change passes through: it sets
 * the headline figures and then calls Describe, which derives the wording and visibility flags
 * from HasScanned, IsBusy and the current selection. Cleaning asks for confirmation, deletes
 * target by target, rescans, and only then shows the freed total and the count of files left in
 * use.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;

using Pulse.Core;
using Pulse.Core.Cleanup;

namespace Pulse.App;

/// <summary>
/// Cleanup is a checklist: every target found, its size, and a checkbox.
/// What "freed" means is what each target reports it removed, which can be
/// less than what was selected because files in use are skipped.
/// </summary>
public sealed class CleanupViewModel : PageViewModel
{
    /// <summary>
    /// Stays false until the first full pass over every target finishes, and gates the headline
    /// number, the totals and the status wording.
    /// </summary>
    private bool _hasScanned;
    private bool _hasResult;
    private bool _showTotals;
    private bool _showPlainNote;
    private bool _showBinNote;

    /// <summary>
    /// Used as the summary only after a scan that found something.
    /// </summary>
    private static string Lead => L.T(
        "Leftovers that Windows and your apps no longer need. "
        + "Tick what should go. Files in use are skipped.");

    public ObservableCollection<CleanupItemViewModel> Items { get; } = [];

    /// <summary>
    /// UpdateTotals is handed to each item as a callback, so a change made on an item can recompute
    /// the page figures.
    /// </summary>
    public CleanupViewModel(MainViewModel main) : base(main)
    {
        foreach (var c in Host.CleanupTargets)
            Items.Add(new CleanupItemViewModel(c, UpdateTotals));

        // The lambda drops the task that Scan returns; both commands are disabled while a scan or
        // clean is running.
        ScanCommand = new RelayCommand(() => { Scan(); }, () => !IsBusy);
        CleanCommand = new RelayCommand(Clean, () => !IsBusy && CanClean);

        AddAction(L.T("Scan again"), ScanCommand, "Icon.Refresh", accent: false);

        // Summary, BarNote and StatusText depend on IsBusy, so they are rebuilt whenever it flips.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy))
                Describe();
        };
    }

    public override string Title => L.T("Cleanup");

    public override string IconKey => "Icon.Cleanup";

    public RelayCommand ScanCommand { get; }

    public RelayCommand CleanCommand { get; }

    private string _summary = L.T("Nothing has been measured yet. Press Scan again to look.");

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    private string _selectedNumber = "–";

    /// <summary>The headline number: what the current selection would free.</summary>
    public string SelectedNumber
    {
        get => _selectedNumber;
        private set => Set(ref _selectedNumber, value);
    }

    private string _selectedUnit = "";

    public string SelectedUnit
    {
        get => _selectedUnit;
        private set => Set(ref _selectedUnit, value);
    }

    private string _totalText = "";

    /// <summary>
    /// What is selected, set against the total found across all targets.
    /// </summary>
    public string TotalText
    {
        get => _totalText;
        private set => Set(ref _totalText, value);
    }

    public bool HasScanned
    {
        get => _hasScanned;
        private set => Set(ref _hasScanned, value);
    }

    /// <summary>
    /// A ticked target that measured zero files does not count, so ticking only empty targets
    /// leaves Clean disabled.
    /// </summary>
    public bool CanClean => Items.Any(i => i.IsSelected && i.Files > 0);

    public bool ShowTotals
    {
        get => _showTotals;
        private set => Set(ref _showTotals, value);
    }

    private string _statusText = L.T("Nothing to clean yet");

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    private string _activityName = "";

    public string ActivityName
    {
        get => _activityName;
        private set => Set(ref _activityName, value);
    }

    private string _barNote = L.T("Not measured yet");

    public string BarNote
    {
        get => _barNote;
        private set => Set(ref _barNote, value);
    }

    private string _cleanLabel = L.T("Clean");

    public string CleanLabel
    {
        get => _cleanLabel;
        private set => Set(ref _cleanLabel, value);
    }

    public bool ShowPlainNote
    {
        get => _showPlainNote;
        private set => Set(ref _showPlainNote, value);
    }

    public bool ShowBinNote
    {
        get => _showBinNote;
        private set => Set(ref _showBinNote, value);
    }

    public bool HasResult
    {
        get => _hasResult;
        private set => Set(ref _hasResult, value);
    }

    private string _freedText = "";

    public string FreedText
    {
        get => _freedText;
        private set => Set(ref _freedText, value);
    }

    private string _resultNote = "";

    public string ResultNote
    {
        get => _resultNote;
        private set => Set(ref _resultNote, value);
    }

    private string _driveText = "";

    public string DriveText
    {
        get => _driveText;
        private set => Set(ref _driveText, value);
    }

    protected override void Refresh() => Scan();

    /// <summary>
    /// Measures every target. Nothing is deleted here: each target is
    /// measured on a background task so the window stays responsive.
    /// </summary>
    private Task Scan() => RunBusy(L.T("Scanning"), async () =>
    {
        // Clears freed figures left from a previous clean, and the next line hides its result
        // panel, before measuring again.
        foreach (var c in Items)
            c.SetFreed(0);

        HasResult = false;
        await ScanItems();
    });

    private async Task ScanItems()
    {
        // One timestamp is shared by every target in this pass, so all of them are measured
        // against the same moment.
        var now = DateTime.UtcNow;

        StatusText = L.T("Measuring");
        foreach (var item in Items)
        {
            ActivityName = item.Name;
            item.IsMeasuring = true;

            // The finally block clears the measuring flag even if a target's scan throws; the
            // exception still leaves the loop, and later targets are not measured.
            try
            {
                var scan = await Task.Run(() => Host.Cleanup.Scan(item.Target, now));
                item.SetScan(scan.Bytes, scan.Files);
            }
            finally
            {
                item.IsMeasuring = false;
            }

            // Recomputed after each target so shares and totals grow as results come in, not only
            // at the end.
            UpdateTotals();
        }

        ActivityName = "";
        // Set only after every target is done, so during the first scan the headline stays a dash.
        HasScanned = true;

        DriveText = await Task.Run(MeasureDrive);
        UpdateTotals();
    }

    /// <summary>
    /// The free space on the Windows drive now. Empty when the drive cannot be read.
    /// </summary>
    private static string MeasureDrive()
    {
        try
        {
            // The root of the Windows folder, for example "C:\"; the drive name is shown without
            // its trailing backslash, as "C:".
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (string.IsNullOrEmpty(root)) return "";

            var info = new DriveInfo(root);
            return L.F($"{Fmt.Size(info.AvailableFreeSpace)} free on {info.Name.TrimEnd('\\')}");
        }
        catch
        {
            // Any failure reading the drive yields empty text instead of an error.
            return "";
        }
    }

    /// <summary>Recomputes every figure from the selection.</summary>
    private void UpdateTotals()
    {
        var all = Items.Sum(i => i.Bytes);
        var selected = Items.Where(i => i.IsSelected).Sum(i => i.Bytes);

        // Each share is a percentage of everything found: targets of 300 and 100 bytes get 75 and
        // 25. A total of zero gives every share 0 and avoids dividing by zero.
        foreach (var item in Items)
            item.Share = all == 0 ? 0 : 100.0 * item.Bytes / all;

        if (!HasScanned)
        {
            SelectedNumber = "–";
            SelectedUnit = "";
            TotalText = "";
        }
        else
        {
            // The formatted size is split at its space: the first piece becomes the headline
            // number and the second its unit.
            var parts = Fmt.Size(selected).Split(' ');
            SelectedNumber = parts[0];
            SelectedUnit = parts[1];
            TotalText = L.F($"selected, of {Fmt.Size(all)} found");
        }

        Describe();
        // Makes WPF ask both commands again whether they can run, since CanClean may have changed.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// The look of the page: the lead, the bar note, the status beside the
    /// chart, the button's label and which note shows under the totals.
    /// </summary>
    private void Describe()
    {
        var all = Items.Sum(i => i.Bytes);
        // Empty means a scan finished and found nothing at all; before any scan it is false.
        var empty = HasScanned && all == 0;
        var selected = CanClean;

        Summary = HasScanned
            ? (empty
                ? L.T("All of these are empty. They fill up again as the PC is used, so look again in a few weeks.")
                : Lead)
            : (IsBusy
                ? L.T("Measuring what can be deleted. Nothing is removed until you press Clean.")
                : L.T("Nothing has been measured yet. Press Scan again to look."));

        // Shown only when no target has bytes or a freed figure; while the first scan is still
        // running the note stays blank.
        BarNote = !Items.Any(i => i.Bytes > 0 || i.HasFreed) && (!IsBusy || HasScanned)
            ? (HasScanned ? L.T("Nothing found") : L.T("Not measured yet"))
            : "";

        // While busy, Scan and Clean set the status and activity themselves, so they are left
        // alone here.
        if (!IsBusy)
        {
            StatusText = !HasScanned
                ? L.T("Nothing to clean yet")
                : (empty ? L.T("Nothing to clean")
                    : (selected ? "" : L.F($"Nothing selected, {Fmt.Size(all)} found")));
            ActivityName = "";
        }

        // Repeats the headline figures on the button; TrimEnd removes the trailing space when the
        // unit is empty.
        CleanLabel = HasScanned && selected
            ? L.F($"Clean {SelectedNumber} {SelectedUnit}").TrimEnd()
            : L.T("Clean");

        ShowTotals = !IsBusy && HasScanned && selected;

        // The bin note and the plain note are mutually exclusive, and neither shows unless the
        // totals do.
        var recyclingSelected = Items.Any(i => i.IsRecycleBin && i.IsSelected && i.Files > 0);
        ShowBinNote = ShowTotals && recyclingSelected;
        ShowPlainNote = ShowTotals && !recyclingSelected;

        // CanClean is computed rather than stored, so its change has to be announced by hand.
        OnPropertyChanged(nameof(CanClean));
    }

    /// <summary>
    /// What is about to happen: the question, and the targets it deletes from.
    /// </summary>
    private (string Question, string Body) CleanQuestion(IReadOnlyList<CleanupItemViewModel> selected)
    {
        // The size offered is the measured size of the chosen targets; the amount actually freed
        // can be smaller.
        var size = Fmt.Size(selected.Sum(i => i.Bytes));
        var where = string.Join("\n", selected.Select(s => "• " + s.Name));

        var body = L.F(
            $"Deletes what is in:\n{where}\n\nThese files do not go to the Recycle Bin and cannot be restored.");

        if (selected.Any(s => s.Target.IsRecycleBin))
            body += L.T(" The Recycle Bin is emptied for good.");

        return (L.F($"Clean {size}?"), body);
    }

    /// <summary>The result, in numbers: what was freed, and what was left alone.</summary>
    private void SetResult(long freed, int skipped)
    {
        FreedText = L.F($"Freed {Fmt.Size(freed)}.");
        // Zero skipped files gives no note, one gets a singular sentence, and larger counts are
        // written with digit grouping.
        ResultNote = skipped switch
        {
            0 => "",
            1 => L.T("1 file was in use and was left alone."),
            _ => L.F($"{skipped:N0} files were in use and were left alone.")
        };
        HasResult = true;
    }

    private void Clean()
    {
        // The targets to clean are fixed here, before the question is asked; declining returns
        // with nothing changed.
        var selected = Items.Where(i => i.IsSelected && i.Files > 0).ToList();
        var (question, body) = CleanQuestion(selected);

        if (!Dialogs.Confirm(question, body, L.T("Clean"), destructive: true))
            return;

        _ = RunBusy(L.T("Cleaning"), async () =>
        {
            var now = DateTime.UtcNow;
            var freed = 0L;
            var skipped = 0;

            StatusText = L.T("Cleaning");
            // Freed figures from any earlier clean are cleared so only this run's figures show.
            foreach (var item in Items)
                item.SetFreed(0);

            foreach (var item in selected)
            {
                ActivityName = item.Name;

                var result = await Task.Run(() => Host.Cleanup.Clean(item.Target, now));

                // Lowers the item's figures at once by what was removed, never below zero: 500
                // bytes measured and 600 freed leaves 0.
                item.SetScan(Math.Max(0, item.Bytes - result.FreedBytes),
                    Math.Max(0, item.Files - result.Deleted));
                item.SetFreed(result.FreedBytes);
                UpdateTotals();

                freed += result.FreedBytes;
                skipped += result.Skipped;
            }

            // A full rescan replaces those estimates with measured sizes; it does not touch the
            // freed figures, which stay visible.
            await ScanItems();
            SetResult(freed, skipped);

            Dialogs.Info(L.F($"Freed {Fmt.Size(freed)}"), ResultNote);
            // Marks the diagnosis stale, since the disk contents have just changed.
            Main.Diagnosis.MarkStale();
        },
        refreshAfter: true);
    }
}
