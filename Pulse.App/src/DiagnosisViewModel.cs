/*
 * Runs a read-only scan of the PC and turns the reported issues into two tabbed lists: problems
 * grouped and ordered for display, and passed checks noted when a change recorded by Pulse
 * explains the pass. ScanAsync runs Host.Diagnose on a worker thread inside RunBusy, then Present
 * matches the existing problem rows against the fresh issues, rebuilds the passed lists only when
 * they differ, and calls Summarize to derive the headline, summary, tab counts and the share
 * sheet's tally from what is now shown. Fix sends a row's fix kind to a confirmed tweak, a
 * journaled refresh-rate change with a keep prompt, or another page. The first two rescan
 * afterwards. HasScanned and ScanFailed together decide whether the checking, failure or result
 * view is visible.
 */
using System.Collections.ObjectModel;
using Pulse.Core.Accounts;
using Pulse.Core.Diagnostics;
using Pulse.Core.Engine;
using Pulse.Core.Hardware;
using static Pulse.Core.L;

namespace Pulse.App;

/// <summary>
/// Turns what <c>diagnose</c> printed into something you can read.
///
/// The Problems tab speaks Windows: what is wrong, and what each
/// fix changes. The Passed tab is quieter; it only needs to be
/// true, because some of those passes are Pulse's own doing.
/// </summary>
public sealed class DiagnosisViewModel : PageViewModel
{
    /// <summary>
    /// Kept so Summarize can set each tab's count badge after every scan.
    /// </summary>
    private readonly TabViewModel _problemsTab;
    private readonly TabViewModel _passedTab;

    /// <summary>
    /// Sets up tabs, commands, toolbar actions and the fixed list of what a scan reads; no scan is
    /// started here.
    /// </summary>
    public DiagnosisViewModel(MainViewModel main) : base(main)
    {
        // These keys are the ones ShowProblems and ShowPassed compare SelectedTabKey against, so
        // the strings must match.
        _problemsTab = AddTab("problems", T("Needs attention"));
        _passedTab   = AddTab("passed",   T("Passed"));

        // Both commands are gated on IsBusy; sharing also needs a finished scan, because the sheet
        // reads the result already on screen.
        ScanCommand = new RelayCommand(Scan, () => !IsBusy);
        ShareCommand = new RelayCommand(Share,
            () => HasScanned && !IsBusy);

        AddAction(T("Show a friend"), ShareCommand, "Icon.Share", busy: false);
        AddAction(T("Scan again"), ScanCommand, "Icon.Refresh", busy: false);

        // What the scan reads. A laptop gets a battery row instead
        // of the power plan, and is told which graphics chip games
        // get; a desktop is told where each display is plugged in.
        bool isLaptop = main.IsLaptop;
        // The last entry is chosen as a whole, so a laptop lists Battery wear in place of Power
        // plan and the list always has eight rows.
        Checks = new[]
        {
            new CheckItem("Icon.Shield",
                T("Windows protections that tweak scripts switch off")),
            new CheckItem("Icon.Memory",
                T("Memory speed, amount and channels")),
            new CheckItem("Icon.Display",
                isLaptop
                    ? T("Refresh rate of every display")
                    : T("Refresh rate of every display, and where it is plugged in")),
            new CheckItem("Icon.Disk",
                T("Drive type, drive health and free space")),
            new CheckItem("Icon.Gpu",
                isLaptop
                    ? T("Graphics driver, and which graphics chip games get")
                    : T("Graphics driver")),
            new CheckItem("Icon.Startup",
                T("Apps that start with Windows")),
            new CheckItem("Icon.Gamepad",
                T("Windows Game Mode")),
            isLaptop
                ? new CheckItem("Icon.Battery", T("Battery wear"))
                : new CheckItem("Icon.Power",   T("Power plan")),
        };
    }

    public override string         Title   => T("Diagnosis");
    public override string         IconKey => "Icon.Diagnosis";
    public RelayCommand        ScanCommand  { get; }
    public RelayCommand        ShareCommand { get; }

    /// <summary>
    /// Opens the sheet that turns the last scan into something to
    /// hand over. It is built from the result that is already on
    /// screen rather than scanning again, since the person has just
    /// decided this is the state of the machine worth keeping.
    /// </summary>
    private void Share()
    {
        // Only journal entries of kind tweak that are still active are counted, so undone tweaks
        // do not reach the share sheet.
        int tweaks = Host.Engine.Journal.All.Count(
            c => c.IsActive && c.Kind == "tweak");

        // Every figure comes from the last Present: the pass count, the tally cells, how many
        // passes are owed to Pulse and the active tweak count, plus whether the account has an
        // email.
        var dialog = new ShareDialog(new ShareFacts(
            Passed.Count,
            Tally,
            PassedChecks.Count(c => c.IsByPulse),
            tweaks), Host.Account.Email is not null);

        // Resolved once, when the sheet opens, rather than on every
        // draw.
        dialog.Find(Host.Account.Invite);
        Main.Overlay.Open(dialog);
    }

    public IReadOnlyList<CheckItem> Checks { get; }

    /// <summary>
    /// Starts on the checking text so the page reads correctly before any scan has finished.
    /// </summary>
    private string _headline = CheckingHeadline;
    public string Headline
    {
        get => _headline;
        private set => Set(ref _headline, value);
    }

    private string _summary = CheckingSummary;
    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    private int _problemCount;
    public int ProblemCount
    {
        get => _problemCount;
        private set
        {
            // Set reports whether the value changed; only then is IsClean raised, because IsClean
            // reads this count.
            if (Set(ref _problemCount, value))
                OnPropertyChanged(nameof(IsClean));
        }
    }

    private bool _hasScanned;
    public bool HasScanned
    {
        get => _hasScanned;
        private set
        {
            // IsClean, NothingToShow and every view flag read this value, so all are raised
            // together when it changes; it only ever goes from false to true, in Present.
            if (!Set(ref _hasScanned, value)) return;
            OnPropertyChanged(nameof(IsClean));
            OnPropertyChanged(nameof(NothingToShow));
            OnViewChanged();
        }
    }

    /// <summary>
    /// True once a scan has been tried and did not finish before
    /// any scan had produced a result.
    /// </summary>
    private bool _scanFailed;
    public bool ScanFailed
    {
        get => _scanFailed;
        // IsChecking reads this flag, so its change is raised here as well.
        private set { if (Set(ref _scanFailed, value)) OnPropertyChanged(nameof(IsChecking)); }
    }

    /// <summary>
    /// Reads the backing fields directly; the setters of those fields raise IsClean's change.
    /// </summary>
    public bool IsClean    => _hasScanned && _problemCount == 0;
    public bool ShowProblems => SelectedTabKey == "problems";
    public bool ShowPassed   => SelectedTabKey == "passed";
    /// <summary>
    /// Problems.Count changes without any setter, so Present raises NothingToShow itself at its
    /// end.
    /// </summary>
    public bool NothingToShow => _hasScanned && Problems.Count == 0;

    /// <summary>
    /// True while the first reading is in flight, before there is
    /// either a failure to explain or a result to show. Once a scan
    /// has produced anything, even an empty problem list, that
    /// result is what the page reports on.
    /// </summary>
    public bool IsChecking => !_hasScanned && !_scanFailed;

    /// <summary>
    /// True while the verdict belongs on screen: before the first
    /// result, and on the Needs attention tab.
    /// </summary>
    public bool ShowVerdict => !_hasScanned || ShowProblems;

    /// <summary>
    /// The result lists, each on its own tab, once a scan has
    /// produced a result.
    /// </summary>
    public bool ShowFindings   => _hasScanned && ShowProblems;
    public bool ShowPassedList => _hasScanned && ShowPassed;

    /// <summary>
    /// One cell for every check that was run, the problems first in
    /// their group order and the passes after them, each carrying
    /// what group it belongs to.
    /// </summary>
    public IReadOnlyList<TallyCell> Tally
    {
        get => _tally;
        private set => Set(ref _tally, value);
    }
    /// <summary>
    /// Starts empty so the share sheet and the comparison in Summarize have a list before the first
    /// scan.
    /// </summary>
    private IReadOnlyList<TallyCell> _tally = Array.Empty<TallyCell>();

    public string TallyText
    {
        get => _tallyText;
        private set => Set(ref _tallyText, value);
    }
    private string _tallyText = "";

    public string PassedHeadline
    {
        get => _passedHeadline;
        private set => Set(ref _passedHeadline, value);
    }
    private string _passedHeadline = "";

    public string PassedSummary
    {
        get => _passedSummary;
        private set => Set(ref _passedSummary, value);
    }
    private string _passedSummary = "";

    /// <summary>
    /// Present edits these rows in place, moving, replacing or removing them rather than clearing
    /// the list, so unchanged rows keep their state.
    /// </summary>
    public ObservableCollection<IssueViewModel> Problems { get; } = new();
    /// <summary>
    /// Passed and PassedChecks are always rebuilt together and hold the same titles in the same
    /// order; Summarize counts Passed while the tally reads PassedChecks.
    /// </summary>
    public ObservableCollection<string>         Passed   { get; } = new();

    /// <summary>
    /// The same passes as <see cref="Passed"/>, with what each was
    /// about. The strings stay for the consumers that print them;
    /// the share sheet reads these.
    /// </summary>
    public ObservableCollection<PassedCheck> PassedChecks { get; } = new();

    /// <summary>
    /// Properties rather than fields, so the text is looked up through T on every read.
    /// </summary>
    private static string CheckingHeadline => T("Checking this PC");
    private static string CheckingSummary =>
        T("Reading the hardware and the Windows settings below. Nothing is changed.");

    // ── Flow ──────────────────────────────────────────────────────

    private void OnViewChanged()
    {
        // Every flag that combines HasScanned, ScanFailed or the selected tab; raised from both
        // the HasScanned setter and OnTabChanged.
        OnPropertyChanged(nameof(IsChecking));
        OnPropertyChanged(nameof(ShowVerdict));
        OnPropertyChanged(nameof(ShowFindings));
        OnPropertyChanged(nameof(ShowPassedList));
    }

    /// <summary>
    /// The tab flags are raised first, then the view flags that combine them with HasScanned.
    /// </summary>
    protected override void OnTabChanged()
    {
        OnPropertyChanged(nameof(ShowProblems));
        OnPropertyChanged(nameof(ShowPassed));
        OnViewChanged();
    }

    /// <summary>
    /// A refresh requested by the page base runs a new scan.
    /// </summary>
    protected override void Refresh() => Scan();

    /// <summary>
    /// The task is discarded; ScanAsync reports its own outcome through the read flag and the
    /// headline, and the caller does not wait for it.
    /// </summary>
    public void Scan() => _ = ScanAsync();

    private async Task ScanAsync()
    {
        // While IsBusy is true, another request returns at once rather than queueing a second
        // scan.
        if (IsBusy) return;

        // Before the first result, the page says it is checking.
        if (!HasScanned)
        {
            // Cleared so a retry after a failed first scan shows the checking view again, since
            // IsChecking needs ScanFailed to be false.
            ScanFailed = false;
            Headline = CheckingHeadline;
            Summary  = CheckingSummary;
        }

        // Set only as the last step of the body, so if RunBusy returns without the body reaching
        // its end, read stays false and the failure text below is used.
        var read = false;
        await RunBusy(T("Checking hardware and settings"), async () =>
        {
            // Hardware and settings are read in one go.
            // Nothing here writes, so there is nothing to undo.
            var (_, issues) = await Task.Run(Host.Diagnose);
            // After the await, Present continues on the context that started the scan, where it
            // changes the observable collections the page exposes.
            await Present(issues);
            read = true;
        }, recordBusy: false);

        if (read) return;

        // With an earlier result on screen only the summary changes; the lists and headline of
        // that result stay, and ScanFailed stays false.
        if (HasScanned)
        {
            // The result already on screen is still the last one
            // that finished; say that it was not replaced.
            Summary = T("The last scan did not finish, so this is still the result of the one before. Nothing was changed.");
        }
        else
        {
            ScanFailed = true;
            Headline = T("The scan did not finish");
            Summary  = T("Windows did not answer one of the readings. Nothing was changed. Press Scan again to retry.");
        }
    }

    private async Task Present(IReadOnlyList<DiagnosticIssue> issues)
    {
        // OrderBy is stable, so issues within one group keep the order Diagnose returned them in.
        var fresh = issues.Where(i => i.Severity != Severity.Pass)
                          .OrderBy(IssueViewModel.GroupOrderOf)
                          .ToList();
        // Each pass pairs its title with PulseTextFor's note, which is empty when no Pulse change
        // explains the pass.
        var passed = issues.Where(i => i.Severity == Severity.Pass)
                           .Select(i => new PassedCheck(
                               i.Title, PulseTextFor(i)))
                           .ToList();

        // Rows whose check no longer reports anything leave.
        var gone = Problems
            .Where(p => fresh.All(f => f.Id != p.Issue.Id))
            .ToList();

        // The exit runs only when motion is enabled and some row leaves; otherwise the rows are
        // removed at once below.
        if (gone.Count > 0 && Motion.Enabled)
        {
            // The rows that are still standing fill the space as
            // soon as these are out of the layout, so this wait is
            // the whole width of the exit.
            foreach (var row in gone)
            {
                // A leaving row takes its group heading along only if it starts its group and no
                // staying row shares that group; if the one security row leaves while two general
                // rows stay, the security heading leaves with it.
                row.IsLeaving = true;
                row.IsHeadingLeaving = row.StartsGroup
                    && !Problems.Any(p => !p.IsLeaving && !gone.Contains(p)
                        && p.GroupOrder == row.GroupOrder);
            }
            // The leaving rows stay in Problems during the wait and are removed only after it.
            await Task.Delay(260);
        }
        foreach (var row in gone)
            Problems.Remove(row);

        // Existing rows keep their identity, so the ones that did
        // not change are not rebuilt and do not flash.
        for (var n = 0; n < fresh.Count; n++)
        {
            // The search starts at n because positions before n already hold the first n fresh
            // issues; with Problems [A, B] and fresh [B, A, D], B is moved from 1 to 0, A is
            // already at 1, and D is inserted at 2.
            var issue = fresh[n];
            var at = -1;
            for (var j = n; j < Problems.Count && at < 0; j++)
                if (Problems[j].Issue.Id == issue.Id) at = j;

            // When Shows confirms the row already displays this issue, only its position may
            // change, so its state survives.
            if (at >= 0 && Problems[at].Shows(issue))
            {
                if (at != n) Problems.Move(at, n);
            }
            else
            {
                // Same check, different answer: what it is about
                // differs, so the old sentence is not merely stale.
                var wasOpen = at >= 0 && Problems[at].ShowSteps;
                // The open state read just above carries over to the replacement row, so a changed
                // answer does not collapse steps the user expanded.
                if (at >= 0) Problems.RemoveAt(at);
                Problems.Insert(n, new IssueViewModel(issue, Fix)
                {
                    ShowSteps = wasOpen,
                });
            }
        }
        // Rows left past the last fresh position matched no fresh issue and are dropped, leaving
        // Problems the same length and order as fresh.
        while (Problems.Count > fresh.Count)
            Problems.RemoveAt(Problems.Count - 1);

        // Group names only mean something when there is more than
        // one group shown, or when the one group is advice. Decide
        // on what is actually shown, not what was fetched.
        var named = Problems.Select(p => p.GroupOrder).Distinct().Count() <= 1
            ? Problems.FirstOrDefault()?.IsAdvice == true
            : true;
        // Starts at -1, so the first row starts a group unless its group order is itself -1; each
        // later row starts one when its order differs from the row above.
        int lastGroup = -1;
        foreach (var p in Problems)
        {
            p.StartsGroup = p.GroupOrder != lastGroup;
            p.IsNamed     = named;
            lastGroup     = p.GroupOrder;
        }

        // Compared with PassedCheck's equality, so an unchanged pass list is left alone and its
        // bindings see no reset.
        if (!PassedChecks.SequenceEqual(passed))
        {
            Passed.Clear();
            PassedChecks.Clear();
            foreach (var p in passed)
            {
                Passed.Add(p.Title);
                PassedChecks.Add(p);
            }
        }

        // Counts Severity.Problem in the raw issues, which can differ from Problems.Count since
        // every non-pass severity is shown as a row.
        int problemCount = issues.Count(i => i.Severity == Severity.Problem);
        Summarize(problemCount);

        // Set last so the view flags switch to the result only after the lists and text are in
        // place.
        HasScanned = true;
        // Raised even when HasScanned was already true, because Problems.Count may have changed.
        OnPropertyChanged(nameof(NothingToShow));
    }

    /// <summary>
    /// Sets the headline, the summary and the counts for the tabs
    /// and the share sheet from what is now shown.
    /// </summary>
    private void Summarize(int problemCount)
    {
        // security comes from the shown rows and general is the raw problem count minus it; with 5
        // problems of which 2 are security, the headline reads 2 protections off and 3 things
        // holding the PC back.
        int security = Problems.Count(p => p.IsSecurity);
        int advice = Problems.Count(p => p.IsAdvice);
        int general  = problemCount - security;

        ProblemCount          = problemCount;
        // The Needs attention badge counts every shown row, advice included, while ProblemCount
        // counts problems only.
        _problemsTab.Count    = Problems.Count;
        _passedTab.Count      = Passed.Count;

        // (0, 0) picks between the hardware-advice and the all-clear wording; the other arms
        // choose singular or plural for each number, and the discard arm covers two or more of
        // both.
        Headline = (security, general) switch
        {
            (0, 0) => advice > 0
                ? T("Nothing here needs fixing")
                : T("Nothing is holding this PC back"),
            (0, 1) => T("1 thing is holding this PC back"),
            (0, _) => F($"{general} things are holding this PC back"),
            (1, 0) => T("1 Windows protection is switched off"),
            (1, 1) => T("1 protection is off and 1 thing is holding this PC back"),
            (1, _) => F($"1 protection is off and {general} things are holding this PC back"),
            (_, 0) => F($"{security} Windows protections are switched off"),
            (_, 1) => F($"{security} protections are off and 1 thing is holding this PC back"),
            _      => F($"{security} protections are off and {general} things are holding this PC back"),
        };

        // Any security count above zero reaches the last arm, whatever general is.
        Summary = (security, general) switch
        {
            (0, 0) when advice > 0 =>
                T("Nothing is set wrong. What is listed below is about the hardware itself, and worth a look before you tune anything."),
            (0, 0) => Passed.Count == 1
                ? T("The one check passed. What is left is tuning, on the Optimize screen.")
                : F($"All {Passed.Count} checks passed. What is left is tuning, on the Optimize screen."),
            (0, 1) =>
                T("Fixing this matters more than any tweak. Nothing is changed until you confirm the fix."),
            (0, _) =>
                T("Fixing these matters more than any tweak. Nothing is changed until you confirm a fix."),
            _      => T("Start with the protections. Tweak scripts switch them off for speed they do not give, and Repair puts the Windows default back."),
        };

        // ── The share sheet's reading of the same pass ────────────
        // One cell per row, the problems first in their group order
        // and then the passes; a cell marks where its group changes.
        var tally = new List<TallyCell>();
        int lastGroup = -1;
        // Problems map to security, advice or problem by their flags and keep their group order;
        // every pass gets order 3 and is marked pulse or passed.
        foreach (var (group, order, text) in Problems
                     .Select(p => (
                         group: (p.IsSecurity ? "security" : p.IsAdvice ? "advice" : "problem"),
                         order: p.GroupOrder,
                         text: p.Title))
                     .Concat(PassedChecks.Select(c => (
                         group: c.IsByPulse ? "pulse" : "passed",
                         order: 3,
                         text: c.Title))))
        {
            // A cell marks a group change when its order differs from the previous cell's, and the
            // first cell never does; orders 0, 0, 1, 3 give false, false, true, true.
            tally.Add(new TallyCell(group, lastGroup >= 0 && lastGroup != order, text));
            lastGroup = order;
        }
        // Assigned only when the cells differ, so an identical list raises no change for the share
        // sheet.
        if (!tally.SequenceEqual(Tally)) Tally = tally;

        // The count next to the cells, taken from the same list so
        // the two agree.
        TallyText = tally.Count == 1
            ? F($"{Passed.Count} of 1 check passed")
            : F($"{Passed.Count} of {tally.Count} checks passed");

        // Picks which sentence below explains how many passes are owed to Pulse.
        int byPulse = PassedChecks.Count(c => c.IsByPulse);

        PassedHeadline = Passed.Count switch
        {
            0 => T("No check passed this time"),
            1 => T("1 check found nothing to fix"),
            _ => F($"{Passed.Count} checks found nothing to fix"),
        };
        // The time uses the short time format, taken when the result is summarized.
        string read = F($"Read at {DateTime.Now:t}. Scan again after you change hardware, a driver or a setting.");
        // With no passes the read time is left out; with one pass owed to Pulse the wording
        // depends on whether it is the only pass.
        PassedSummary = Passed.Count == 0
            ? T("Everything that ran is under Needs attention.")
            : (byPulse switch
            {
                0 => read,
                1 when Passed.Count == 1 =>
                    T("It passes because of a change Pulse made.") + " " + read,
                1 =>
                    T("One of them passes because of a change Pulse made.") + " " + read,
                _ =>
                    F($"{byPulse} of them pass because of a change Pulse made.") + " " + read,
            });
    }

    /// <summary>
    /// Says why a passing check passes, but only when a change
    /// Pulse made is the reason. A pass that needed nothing says
    /// nothing.
    /// </summary>
    private string PulseTextFor(DiagnosticIssue passed)
    {
        ChangeJournal journal = Host.Engine.Journal;
        switch (passed.Id)
        {
            // The repairs check credits Pulse when any repair tweak in the catalog still has an
            // active journal entry.
            case "repairs":
                if (Host.Engine.Catalog.Any(t =>
                        t.IsRepair && journal.ActiveFor("tweak", t.Id) is not null))
                {
                    return T("Repaired by Pulse");
                }
                break;

            case "gamemode.off":
                // Game Mode credits Pulse only while the gpu.gamemode tweak is active in the
                // journal.
                if (journal.ActiveFor("tweak", "gpu.gamemode") is not null)
                    return T("Set by Pulse");
                break;
        }

        // The part after the prefix is the device key that FixRefreshRate journals under the
        // display kind, so an active entry for it means Pulse set the rate.
        if (passed.Id.StartsWith("display.hz.", StringComparison.Ordinal)
            && journal.ActiveFor(
                   "display",
                   passed.Id["display.hz.".Length..]) is not null)
        {
            return T("Set by Pulse");
        }

        // An empty note means the check passed without any Pulse change.
        return "";
    }

    // ── Fixes ─────────────────────────────────────────────────────

    private void Fix(IssueViewModel vm)
    {
        // The guarded cases need their data, a tweak id or a display device; without it, or for
        // any other kind, nothing happens.
        switch (vm.Issue.Fix)
        {
            case FixKind.RunTweak when vm.Issue.TweakId is { } id:
                ApplyTweak(id, vm.Issue.FixLabel ?? T("Apply"));
                break;

            case FixKind.RefreshRate when vm.Issue.DisplayDevice is not null:
                FixRefreshRate(vm.Issue);
                break;

            case FixKind.OpenStartup:
                Main.Navigate(Main.Startup);
                break;

            case FixKind.OpenCleanup:
                Main.Navigate(Main.Cleanup);
                break;
        }
    }

    /// <summary>
    /// As async void, this returns to Fix at the first await; the rescan at the end runs after the
    /// apply has finished.
    /// </summary>
    private async void ApplyTweak(string id, string label)
    {
        var tweak = Host.Engine.Find(id);
        // An id the engine cannot find ends here without a message.
        if (tweak is null) return;

        // The same explanation the Optimize page gives before it
        // applies this, and the same default behind it.
        if (!Dialogs.Confirm(T(tweak.Name),
                T(tweak.Description) + "\n\n" +
                T("Pulse records the change, so you can undo it from the change log."),
                label, destructive: false))
            return;

        // Apply gets a single id, so only the first result is read for the message.
        await RunBusy(T("Applying"), () => Task.Run(() =>
        {
            // Through the same front door Optimize uses, with the
            // same license and restore point settings.
            var result = Host.Engine.Apply(new[] { id },
                Host.License,
                Host.Settings.CreateRestorePoint);
            var first = result.Results.FirstOrDefault();
            if (first is not null && first.Success)
                Dialogs.Info(T(tweak.Name), first.Message);
            else
                Dialogs.Error(T(tweak.Name), first?.Message ?? T("Nothing was changed."));
            // The change log and Optimize pages are marked stale because the journal and the tweak
            // state may have changed.
            Main.ChangeLog.MarkStale();
            Main.Optimize.MarkStale();
        }));
        // Rescans after RunBusy returns, whether the apply succeeded or not, so the list shows the
        // current state.
        await ScanAsync();
    }

    private void FixRefreshRate(DiagnosticIssue issue)
    {
        // Fix only calls this when DisplayDevice is set, which the null-forgiving operator relies
        // on.
        string device = issue.DisplayDevice!;
        int    hz     = issue.TargetHz;

        if (!Dialogs.Confirm(
                F($"Switch to {hz} Hz?"),
                T("If the screen goes black, wait 15 seconds: Pulse switches back on its own."),
                F($"Set {hz} Hz"), destructive: false))
            return;

        // The change is journaled under the display kind with the device as key, the same pair
        // that PulseTextFor and the revert below look up.
        var r = Host.Engine.RunJournaled(
            "display", device, $"Refresh rate {hz} Hz on {device}",
            rec => rec.SetRefreshRate(device, hz));

        if (!r.Success)
        {
            Dialogs.Error(T("Refresh rate"), r.Message);
            return;
        }

        // When KeepChange returns false, the active journal entry for this device is reverted,
        // which puts the earlier rate back through the journal.
        if (!Dialogs.KeepChange(T("Keep this refresh rate?"),
                F($"The display now runs at {hz} Hz. Does the picture look right?"), 15))
        {
            var set = Host.Engine.Journal.ActiveFor("display", device);
            if (set is not null) Host.Engine.RevertChangeSet(set.Id);
        }

        // Runs whether the rate was kept, reverted or rejected by the prompt, so the log and the
        // next scan show the final state.
        Main.ChangeLog.MarkStale();
        Scan();
    }
}
