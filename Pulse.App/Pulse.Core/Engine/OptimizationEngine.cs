/*
 * The engine: the tweak catalog over the platform, and every change Pulse makes run through the
 * journal. A journaled action's steps are recorded as it goes; if it throws, what it did is put
 * back. Applying a tweak records its previous values; turning off one Pulse applied undoes its
 * set; turning off one that was on already sets what Windows has by default, journaled as well.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

public sealed class OptimizationEngine
{
    /// <summary>One change at a time, whichever page asks.</summary>
    internal readonly object Work = new();

    public OptimizationEngine(ISystem system, ChangeJournal journal)
    {
        System = system;
        Journal = journal;
        (Catalog, Presets) = TweakCatalog.Load();
    }

    public ISystem System { get; }

    public ChangeJournal Journal { get; }

    /// <summary>Every tweak, in the order the catalog lists them.</summary>
    public IReadOnlyList<Tweak> Catalog { get; }

    /// <summary>The built-in presets.</summary>
    public IReadOnlyList<Preset> Presets { get; }

    public Tweak? Find(string id) => Catalog.FirstOrDefault(t => t.Id == id);

    /// <summary>What the tweak's parts read on this PC now, and whether Pulse holds it.</summary>
    public TweakStatus GetStatus(Tweak tweak)
    {
        try
        {
            if (tweak.Steps.Select(s => s.Unfit(System)).FirstOrDefault(n => n is not null) is { } unfit)
                return new TweakStatus(tweak, TweakState.Unavailable, false, unfit);
            int on = tweak.Steps.Count(s => s.IsOn(System));
            bool canTurnOff = tweak.Steps.All(s => s.HasDefault);
            if (Journal.ActiveFor("tweak", tweak.Id) is not null)
                return on == tweak.Steps.Count
                    ? new TweakStatus(tweak, TweakState.Applied, canTurnOff, null)
                    : new TweakStatus(tweak, TweakState.Partial, canTurnOff, L.T("Something changed part of it back since Pulse set it."));
            // A protection that is partly switched off is off: a repair counts as on only when whole.
            return on == tweak.Steps.Count ? new TweakStatus(tweak, TweakState.Active, canTurnOff, null)
                : on == 0 || tweak.IsRepair ? new TweakStatus(tweak, TweakState.Inactive, canTurnOff, null)
                : new TweakStatus(tweak, TweakState.Partial, canTurnOff, L.T("Part of it is set already."));
        }
        catch (Exception ex)
        {
            Log.Warn("The status of " + tweak.Id + " could not be read.", ex);
            return new TweakStatus(tweak, TweakState.Unavailable, false, L.F($"Pulse could not read it: {ex.Message}"));
        }
    }

    /// <summary>Turns tweaks on, one journaled "tweak" set each, after a restore point when asked and there is work.</summary>
    public BatchResult Apply(IEnumerable<string> ids, License license, bool createRestorePoint)
    {
        lock (Work)
        {
            List<(string Id, Tweak? Tweak, OperationResult? Early)> plan = [.. ids.Select(id => (id, Find(id), Early(id, license)))];
            RestorePointResult? point = createRestorePoint && plan.Any(p => p.Early is null)
                ? MakeRestorePoint("Pulse: before applying optimizations") : null;
            List<OperationResult> results = [];
            foreach (var (id, tweak, early) in plan)
            {
                if (early is not null || tweak is null) { results.Add(early!); continue; }
                OperationResult r = RunJournaled("tweak", id, tweak.Name, rec =>
                {
                    foreach (TweakStep step in tweak.Steps.Where(s => !s.IsOn(System))) step.Apply(rec);
                });
                results.Add(r.Success ? OperationResult.Done(id, L.T("Turned on."), tweak.TakesEffect) : r with { Id = id });
            }
            return new BatchResult(results, point);
        }
    }

    /// <summary>Why a tweak is not applied (unknown, Pro on Free, not for this PC, already on); null when it will be.</summary>
    private OperationResult? Early(string id, License license)
    {
        if (Find(id) is not { } tweak) return OperationResult.Fail(id, L.T("Pulse does not know this optimization."));
        if (tweak.IsPro && !license.IsPro) return OperationResult.Fail(id, L.T("Needs Pulse Pro."));
        TweakStatus status = GetStatus(tweak);
        return status.State switch
        {
            TweakState.Unavailable => OperationResult.Fail(id, status.Note ?? L.T("Not available on this PC.")),
            TweakState.Applied or TweakState.Active => OperationResult.Skip(id, L.T("Already on.")),
            _ => null,
        };
    }

    /// <summary>
    /// Turns tweaks off: one Pulse applied has its sets undone; one that was on already is set to
    /// the Windows default under a "restore" set, when Pulse knows that default.
    /// </summary>
    public BatchResult Revert(IEnumerable<string> ids)
    {
        lock (Work)
        {
            List<OperationResult> results = [];
            foreach (string id in ids)
            {
                if (Find(id) is not { } tweak)
                {
                    results.Add(OperationResult.Fail(id, L.T("Pulse does not know this optimization.")));
                    continue;
                }
                if (Journal.ActiveFor("tweak", id) is not null)
                {
                    OperationResult undone = OperationResult.Done(id, L.T("Turned off; what was there before is back."), tweak.TakesEffect);
                    while (Journal.ActiveFor("tweak", id) is { } set)
                    {
                        if (RevertChangeSet(set.Id) is { Success: false } failed)
                        {
                            undone = failed with { Id = id };
                            break;
                        }
                    }
                    results.Add(undone);
                    continue;
                }
                TweakStatus status = GetStatus(tweak);
                if (status.State is not (TweakState.Active or TweakState.Partial))
                    results.Add(OperationResult.Skip(id, L.T("Already off.")));
                else if (!status.CanTurnOff)
                    results.Add(OperationResult.Fail(id, L.T("Pulse cannot tell what off would be on this PC.")));
                else
                {
                    OperationResult r = RunJournaled("restore", id, "Windows default: " + tweak.Name, rec =>
                    {
                        foreach (TweakStep step in tweak.Steps.Where(s => s.IsOn(System))) step.SetDefault(rec);
                    });
                    results.Add(r.Success ? OperationResult.Done(id, L.T("Set to what Windows has by default."), tweak.TakesEffect) : r with { Id = id });
                }
            }
            return new BatchResult(results);
        }
    }

    /// <summary>Undoes a set's steps newest first and marks it reverted; on a failure it stays active.</summary>
    public OperationResult RevertChangeSet(string id)
    {
        lock (Work)
        {
            ChangeSet? set = Journal.All.FirstOrDefault(s => s.Id == id);
            if (set is null) return OperationResult.Fail(id, L.T("The change log has no such change."));
            if (!set.IsActive) return OperationResult.Skip(id, L.T("Already reverted."));
            List<string> failed = Undo(set.Steps);
            if (failed.Count > 0) return OperationResult.Fail(id, string.Join(" ", failed));
            Journal.MarkReverted(set);
            return OperationResult.Done(id, L.T("Reverted."), EffectOf(set));
        }
    }

    /// <summary>Every active set, newest first.</summary>
    public BatchResult RevertAll()
    {
        lock (Work)
            return new BatchResult([.. Journal.All.Where(s => s.IsActive).Reverse().Select(s => RevertChangeSet(s.Id))]);
    }

    /// <summary>
    /// Runs an action that changes Windows through a recorder and journals what it did. When the
    /// action throws, its steps are undone and the result says why; when it changed nothing, no
    /// set is kept.
    /// </summary>
    public OperationResult RunJournaled(string kind, string refId, string title, Action<ChangeRecorder> action)
    {
        lock (Work)
        {
            List<UndoStep> steps = [];
            var set = new ChangeSet { Kind = kind, RefId = refId, Title = title, AppliedAt = DateTimeOffset.Now, Steps = steps };
            try
            {
                action(new ChangeRecorder(System, steps));
                if (steps.Count == 0) return OperationResult.Skip(refId, L.T("Nothing needed changing."));
                Journal.Add(set);
                return OperationResult.Done(refId, L.T("Done."), EffectOf(set));
            }
            catch (Exception ex)
            {
                Log.Warn($"{kind} {refId}: the change failed and is being put back.", ex);
                List<string> failed = Undo(steps);
                return OperationResult.Fail(refId, failed.Count == 0
                    ? L.F($"Nothing was changed: {ex.Message}")
                    : L.F($"It failed ({ex.Message}), and part of it could not be put back: {string.Join(" ", failed)}"));
            }
        }
    }

    /// <summary>Undoes steps newest first, going on past a failure; the messages of those that failed.</summary>
    private List<string> Undo(IReadOnlyList<UndoStep> steps)
    {
        List<string> failed = [];
        for (int i = steps.Count - 1; i >= 0; i--)
        {
            try { steps[i].Undo(System); }
            catch (Exception ex)
            {
                Log.Warn("An undo step failed: " + steps[i], ex);
                failed.Add(ex.Message);
            }
        }
        return failed;
    }

    /// <summary>A tweak's or default's set takes effect as its tweak says; other kinds at once.</summary>
    internal TakesEffect EffectOf(ChangeSet set) =>
        set.Kind is "tweak" or "restore" && Find(set.RefId) is { } t ? t.TakesEffect : TakesEffect.AtOnce;

    internal RestorePointResult MakeRestorePoint(string description)
    {
        try
        {
            System.CreateRestorePoint(description);
            return new RestorePointResult(true, L.T("A restore point was made first."));
        }
        catch (Exception ex)
        {
            Log.Warn("No restore point was made.", ex);
            return new RestorePointResult(false, L.F($"No restore point was made: {ex.Message}"));
        }
    }
}
