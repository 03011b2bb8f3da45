/*
 * Wraps each DiagnosticIssue as a row whose labels, icons and group all come from the issue's Id,
 * Severity, Impact and Fix, alongside small records for steps, checks, passed checks and tally
 * cells. The constructor numbers the steps and builds FixCommand, which either toggles ShowSteps
 * or hands the row to the caller's fix delegate. The flags StartsGroup, IsNamed, IsLeaving and
 * IsHeadingLeaving are view state set from outside and raised through Set. Shows compares every
 * issue field but none of this view state, so a rerun can keep a row whose issue is unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Pulse.Core;
using Pulse.Core.Diagnostics;
using Pulse.Core.Engine;

namespace Pulse.App;

/// <summary>
/// IsNumbered false tells the view to drop the number; the constructor sets it false only when
/// there is a single step.
/// </summary>
public sealed record StepItem(int Number, string Text, bool IsNumbered = true);

public sealed record CheckItem(string IconKey, string Text);

// One Repair row: what Windows protects by default and this PC has lost. By-Pulse
// rows say who gave way; the rest are Windows settings.
public sealed record PassedCheck(string Title, string PulseText = "")
{
    /// <summary>Pulse gate, so the list names who changed the setting.</summary>
    public bool IsByPulse => PulseText.Length > 0;
}

// One cell of the full Repair tally: a circle for a protection Windows kept on,
// a cross for one something had switched off. StartsGroup opens a new family,
// which the view draws after a gap so the families read as families.
public sealed record TallyCell(string Kind, bool StartsGroup, string Name);

/// <summary>
/// Per-row state such as an open steps panel lives only in this instance, so it lasts across a
/// rerun only while the row itself is kept.
/// </summary>
public sealed class IssueViewModel : ObservableObject
{
    private bool _showSteps;
    private bool _startsGroup;
    private bool _isNamed;
    private bool _isLeaving;
    private bool _isHeadingLeaving;

    /// <summary>
    /// The fix delegate receives this row and is only called for non-manual fixes.
    /// </summary>
    public IssueViewModel(DiagnosticIssue issue, System.Action<IssueViewModel> fix)
    {
        Issue = issue;
        // One recipe: number the steps, never a lone "1 " in front of a single step.
        bool numbered = issue.ManualSteps.Count > 1;
        // Example: steps A and B give (1, A, true) and (2, B, true); a lone step C gives (1, C,
        // false); no steps leave Steps empty.
        Steps = [.. issue.ManualSteps.Select((s, i) => new StepItem(i + 1, s, numbered))];
        // A manual recipe's button toggles its own steps: the steps belong to this
        // card, so the window never grows out from under them.
        FixCommand = new RelayCommand(() =>
        {
            // Manual rows stop here, so their button only opens and closes the steps and never
            // runs the delegate.
            if (issue.Fix == FixKind.Manual) { ShowSteps = !ShowSteps; return; }
            fix(this);
        });
    }

    public DiagnosticIssue Issue { get; }
    public string Title => Issue.Title;
    public string Detail => Issue.Detail;
    /// <summary>An issue with no detail has no description to show.</summary>
    public bool HasDetail => Issue.Detail.Length > 0;
    /// <summary>
    /// The raw enum name, unlike ImpactText, which is the translated label.
    /// </summary>
    public string Impact => Issue.Impact.ToString();
    /// <summary>The issue's impact as a label.</summary>
    public string ImpactText => Issue.Impact switch
    {
        Pulse.Core.Engine.Impact.Medium => L.T("Medium impact"),
        Pulse.Core.Engine.Impact.High => L.T("High impact"),
        _ => L.T("Low impact"),
    };
    /// <summary>Low 1, Medium 2, High 3 bars.</summary>
    public int ImpactLevel => 1 + (int)Issue.Impact;

    /// <summary>What the row's leading bar labels the fix: a missing protection
    /// is a security risk, not an impact, so the security rows name it as such.</summary>
    public string CostText => IsSecurity
        ? Issue.Id == "repair.tdr" ? L.T("Stability risk") : L.T("Security risk")
        : ImpactText;
    /// <summary>
    /// Info severity alone; a repair row with Info severity is still advice here but sits in group
    /// 0.
    /// </summary>
    public bool IsAdvice => Issue.Severity == Severity.Info;

    /// <summary>Rows in the Repair group: a Windows protection switched off, not a
    /// setting under the user's control.</summary>
    public bool IsSecurity => Issue.Id.StartsWith("repair.", System.StringComparison.Ordinal);

    /// <summary>The category of the gear this issue calls for, shown in its header.</summary>
    public string IconKey => Issue.Id switch
    {
        "repair.smartscreen" => "Icon.Download",
        "repair.mitigations" => "Icon.Processor",
        "repair.tdr" => "Icon.Gpu",
        _ => Issue.Id.Split('.')[0] switch
        {
            "repair" => "Icon.Shield",
            "memory" => "Icon.Memory",
            "display" => "Icon.Display",
            "disk" => "Icon.Disk",
            "gpu" => "Icon.Gpu",
            "gamemode" => "Icon.Gamepad",
            "startup" => "Icon.Startup",
            "power" => "Icon.Power",
            "battery" => "Icon.Battery",
            _ => "Icon.Diagnosis",
        },
    };

    /// <summary>
    /// Chosen by GroupOrderOf, so the repair prefix outranks severity: repair.x with Info severity
    /// is titled Protections switched off.
    /// </summary>
    public string GroupTitle => GroupOrderOf(Issue) switch
    {
        0 => L.T("Protections switched off"),
        1 => L.T("Holding this PC back"),
        _ => L.T("Worth knowing"),
    };

    /// <summary>The group's icon: Repair, Problems and Notes.</summary>
    public string GroupIconKey => GroupOrderOf(Issue) switch
    {
        0 => "Icon.ShieldAlert",
        1 => "Icon.Warning",
        _ => "Icon.Info",
    };

    /// <summary>
    /// The same number GroupOrderOf gives, exposed for binding.
    /// </summary>
    public int GroupOrder => GroupOrderOf(Issue);

    /// <summary>Where an issue sits in the list: protections first, other problems
    /// next, advice last. Shared with the Activity feed, which files its diagnosis
    /// entries by the same three groups.</summary>
    public static int GroupOrderOf(DiagnosticIssue issue) =>
        issue.Id.StartsWith("repair.", System.StringComparison.Ordinal) ? 0
        : issue.Severity == Severity.Info ? 2
        : 1;

    /// <summary>
    /// Nothing in this class computes StartsGroup; whoever orders the rows sets it on the first row
    /// of each group.
    /// </summary>
    public bool StartsGroup { get => _startsGroup; set => Set(ref _startsGroup, value); }
    /// <summary>True only on a header that has given way to a new diagnosis.</summary>
    public bool IsNamed { get => _isNamed; set => Set(ref _isNamed, value); }

    /// <summary>A row going or a heading standing down: the cleared verdict under Keep,
    /// and the diagnosis being put away.</summary>
    public bool IsLeaving { get => _isLeaving; set => Set(ref _isLeaving, value); }

    /// <summary>A heading going with the diagnosis that named it.</summary>
    public bool IsHeadingLeaving { get => _isHeadingLeaving; set => Set(ref _isHeadingLeaving, value); }

    /// <summary>
    /// Needs both a fix kind and a label, so a manual row with a null FixLabel has no fix even
    /// though FixLabel would fall back to Show steps.
    /// </summary>
    public bool HasFix => Issue.Fix != FixKind.None && Issue.FixLabel != null;
    public bool IsManual => Issue.Fix == FixKind.Manual;

    /// <summary>The button's label; manual rows read Hide steps while their steps
    /// are shown.</summary>
    public string FixLabel => Issue.Fix switch
    {
        FixKind.Manual => ShowSteps ? L.T("Hide steps") : Issue.FixLabel ?? L.T("Show steps"),
        _ => Issue.FixLabel ?? "",
    };

    /// <summary>The fix's own label, falling back to Show steps on manual rows.</summary>
    public string RestLabel => Issue.FixLabel ?? (IsManual ? L.T("Show steps") : "");

    /// <summary>The row's name as an action: the button's label joined to what it acts on.</summary>
    public string ActionName => FixLabel + ": " + Title;
    /// <summary>
    /// Built once in the constructor and never changed, so a changed step list needs a new row,
    /// which Shows detects.
    /// </summary>
    public IReadOnlyList<StepItem> Steps { get; }

    /// <summary>
    /// Bound to the row's button; what it does depends on whether the fix is manual.
    /// </summary>
    public RelayCommand FixCommand { get; }

    public bool ShowSteps
    {
        get => _showSteps;
        set
        {
            // Set reports whether the value changed; on an unchanged value the dependent labels
            // are not raised again.
            if (!Set(ref _showSteps, value)) return;
            // FixLabel reads ShowSteps, and ActionName reads FixLabel, so both must be raised by
            // hand for the button text to follow the toggle.
            OnPropertyChanged(nameof(FixLabel));
            OnPropertyChanged(nameof(ActionName));
        }
    }

    /// <summary>True when this row presents the given issue unchanged, ignoring
    /// the UI-only toggle state. Lets a rerun keep rows that didn't change and
    /// leave their open steps panels open.</summary>
    public bool Shows(DiagnosticIssue other) =>
        Issue.Id == other.Id &&
        Issue.Title == other.Title && Issue.Detail == other.Detail &&
        Issue.Severity == other.Severity && Issue.Impact == other.Impact &&
        Issue.Fix == other.Fix && Issue.FixLabel == other.FixLabel &&
        Issue.TweakId == other.TweakId && Issue.DisplayDevice == other.DisplayDevice &&
        Issue.TargetHz == other.TargetHz &&
        Issue.ManualSteps.SequenceEqual(other.ManualSteps);
}
