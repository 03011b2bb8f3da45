/*
 * Wraps one ChangeSet for a history list, turning its kind, timestamps and steps into localized
 * text, an icon key, a short fact list and a full per-setting detail list. The constructor builds
 * both lists through Describe; when the change is altered elsewhere, the owner calls Sync, which
 * rebuilds them only if the active flag or step count moved and then raises notifications for
 * every dependent property. IsHeld and IsLeaving are view flags, and Sync sets IsHeld on a seen
 * revert when asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.App.Controls;
using Pulse.Core;
using Pulse.Core.Engine;

namespace Pulse.App;

public sealed class ChangeItemViewModel : ObservableObject
{
    /// <summary>
    /// Beyond this many grouped facts, the rest collapse into one "and N more" entry.
    /// </summary>
    private const int MaxFacts = 3;

    private readonly Tweak? _tweak;
    /// <summary>
    /// Active state as of the last Describe, which Sync compares with the live state to spot a
    /// revert.
    /// </summary>
    private bool _seenActive;

    private bool _isHeld;
    private bool _isLeaving;
    /// <summary>
    /// Overwritten by Describe in the constructor; Sync compares it with the live step count.
    /// </summary>
    private int _seenSteps = -1;

    public IReadOnlyList<ChangeFact> Facts { get; private set; } = [];

    public IReadOnlyList<ChangeDetail> Details { get; private set; } = [];

    public ChangeItemViewModel(ChangeSet set, Tweak? tweak = null)
    {
        Change = set;
        // The tweak is kept only for "tweak" changes, so Kind and IconKey ignore it for other
        // kinds.
        _tweak = set.Kind == "tweak" ? tweak : null;
        _seenActive = set.IsActive;
        Describe();
    }

    public ChangeSet Change { get; }

    public string Title => ChangeWords.Title(Change);

    public string When => ChangeWords.Stamp(Change.AppliedAt.LocalDateTime);

    public string Day
    {
        get
        {
            var day = Change.AppliedAt.LocalDateTime.Date;
            var today = DateTime.Today;

            // Dates in the current year omit the year; older ones include it.
            return day == today ? L.T("Today")
                : day == today.AddDays(-1) ? L.T("Yesterday")
                : day.ToString(day.Year == today.Year ? "d MMMM" : "d MMMM yyyy", ChangeWords.Dates);
        }
    }

    public string Time => Change.AppliedAt.LocalDateTime.ToString("HH:mm");

    public string Kind => Change.Kind switch
    {
        "tweak" => _tweak?.IsRepair == true ? L.T("Repair@kind") : L.T("Optimization"),
        "restore" => L.T("Windows default"),
        "startup" => L.T("Startup app"),
        "display" => L.T("Display"),
        "game" => L.T("Game"),
        _ => Change.Kind
    };

    public string IconKey => Change.Kind switch
    {
        "startup" => "Icon.Startup",
        "display" => "Icon.Display",
        "game" => "Icon.Gamepad",
        "restore" => "Icon.Undo",
        _ when _tweak?.IsRepair == true => "Icon.Shield",
        _ => _tweak is not null ? TweakItemViewModel.CategoryIcon(_tweak.Category) : "Icon.Optimize"
    };

    public bool IsActive => Change.IsActive;

    public bool CanRevert => Change.IsActive;

    public string StepsText => Details.Count == 1
        ? L.T("1 setting")
        : L.F($"{Details.Count} settings");

    public string Status => Change.IsActive
        ? L.T("Active")
        : L.F($"Reverted {(Change.RevertedAt?.LocalDateTime is { } at ? ChangeWords.Stamp(at) : "")}");

    public bool HasFacts => Facts.Count > 0;

    public string DetailsHeading => Details.Count == 1
        ? L.F($"{Kind}, 1 setting")
        : L.F($"{Kind}, {Details.Count} settings");

    /// <summary>
    /// Empty once reverted, matching Describe blanking each detail's Undo.
    /// </summary>
    public string DetailsNote => !Change.IsActive ? "" : Details.Count == 1
        ? L.T("Revert puts this back.")
        : L.T("Revert puts all of these back.");

    public string Spoken => $"{Title}, {Day} {Time}, {Status}";

    public string RevertSpoken => L.F($"Revert: {Title}");
    public string DetailsSpoken => L.F($"Settings of {Title}");

    private bool _isExpanded;

    public bool IsExpanded
    {
        get => _isExpanded;
        set { if (Set(ref _isExpanded, value)) OnPropertyChanged(nameof(DetailsTip)); }
    }

    public string DetailsTip => _isExpanded ? L.T("Hide the settings") : L.T("Show every setting and where it is stored");

    public bool IsHeld
    {
        get => _isHeld;
        set => Set(ref _isHeld, value);
    }

    public bool IsLeaving
    {
        get => _isLeaving;
        set => Set(ref _isLeaving, value);
    }

    public bool Sync(bool holdIfReverted = false)
    {
        var revertedNow = _seenActive && !Change.IsActive;
        // Returns false without notifying when neither the active flag nor the step count changed.
        if (_seenActive == Change.IsActive && _seenSteps == Change.Steps.Count) return false;

        // Only an active-to-inactive transition holds the item; a step-count change alone does
        // not.
        if (revertedNow && holdIfReverted) IsHeld = true;

        _seenActive = Change.IsActive;
        Describe();

        foreach (var n in new[] { nameof(IsActive), nameof(CanRevert), nameof(Status), nameof(StepsText), nameof(Spoken), nameof(Facts), nameof(HasFacts), nameof(Details), nameof(DetailsHeading), nameof(DetailsNote) })
        {
            OnPropertyChanged(n);
        }

        return revertedNow;
    }

    private void Describe()
    {
        _seenSteps = Change.Steps.Count;
        var done = new HashSet<string>();
        var facts = new List<ChangeFact>();
        var details = new List<ChangeDetail>();

        foreach (var step in Change.Steps)
        {
            // CreatedKeyUndo steps are skipped and repeated keys are described once, so each key
            // yields one fact and one detail.
            if (step is CreatedKeyUndo || !done.Add(ChangeWords.Key(step))) continue;

            var (fact, detail) = ChangeWords.Describe(step, Change.Kind);
            facts.Add(fact);

            details.Add(Change.IsActive ? detail : detail with { Undo = "" });
        }

        // Equal facts merge: one fact produced by three keys becomes a single entry whose Was
        // reads "… in 3 places". Facts with an empty Name sort last; the stable sort keeps the
        // rest in step order.
        var grouped = facts.GroupBy(f => f).Select(g => g.Count() == 1
           ? g.Key
           : g.Key with { Was = L.F($"{g.Key.Was} in {g.Count()} places") })
           .OrderBy(f => f.Name.Length == 0 ? 1 : 0).ToList();

        // With five grouped facts, the first three are kept and a fourth entry says "and 2 more".
        Facts = grouped.Count <= MaxFacts
            ? grouped
            : [.. grouped.Take(MaxFacts), new ChangeFact("", L.F($"and {grouped.Count - MaxFacts} more"), true)];

        Details = details;
    }
}
