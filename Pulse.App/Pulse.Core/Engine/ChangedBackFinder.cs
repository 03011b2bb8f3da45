/*
 * Finds the changes Pulse holds whose settings something else has since put back (Windows, a
 * driver, another program or the user), and sets them again. Each undo step knows what Pulse
 * wrote, so the check compares that with what is there now. Setting again keeps the set and its
 * earlier values, so a later revert still goes back to how the PC was before Pulse.
 */
namespace Pulse.Core.Engine;

/// <summary>A held change that no longer matches what Pulse set; Name is display text.</summary>
public sealed record ChangedBack(string Name, ChangeSet Change);

public sealed class ChangedBackFinder(OptimizationEngine engine)
{
    /// <summary>The key a change is left alone under.</summary>
    public static string Key(ChangeSet change) => $"{change.Kind}:{change.RefId}:{change.Id}";

    /// <summary>The active changes that were changed back, less those left alone and those the licence could not set again.</summary>
    public IReadOnlyList<ChangedBack> Find(License license, List<string> leftAlone)
    {
        HashSet<string> left = [.. leftAlone];
        return [.. engine.Journal.All
            .Where(c => c.IsActive && !left.Contains(Key(c)) && (license.IsPro || !NeedsPro(c)) && !Holds(c))
            .Select(c => new ChangedBack(NameOf(c), c))];
    }

    /// <summary>Writes again what Pulse had written, after a restore point when asked.</summary>
    public (IReadOnlyList<(string Name, OperationResult Result)> Results, RestorePointResult? Restore) SetAgain(
        IReadOnlyList<ChangedBack> items, License license, bool createRestorePoint)
    {
        RestorePointResult? point = createRestorePoint && items.Count > 0 ? engine.MakeRestorePoint("Pulse: before setting changes again") : null;
        List<(string, OperationResult)> results = [];
        foreach (ChangedBack item in items)
        {
            ChangeSet c = item.Change;
            if (NeedsPro(c) && !license.IsPro)
            {
                results.Add((item.Name, OperationResult.Fail(c.Id, L.T("Needs Pulse Pro."))));
                continue;
            }
            try
            {
                lock (engine.Work)
                    foreach (UndoStep step in c.Steps.Where(s => !s.Holds(engine.System))) step.Redo(engine.System);
                results.Add((item.Name, OperationResult.Done(c.Id, L.T("Set again."), engine.EffectOf(c))));
            }
            catch (Exception ex)
            {
                Log.Warn("Setting " + c.Title + " again failed.", ex);
                results.Add((item.Name, OperationResult.Fail(c.Id, ex.Message)));
            }
        }
        return (results, point);
    }

    /// <summary>A Pro tweak, or a game setting turned on (turning one off is free).</summary>
    private bool NeedsPro(ChangeSet c) => c.Kind switch
    {
        "tweak" => engine.Find(c.RefId)?.IsPro == true,
        "game" => !c.Title.StartsWith("Turned off: ", StringComparison.Ordinal),
        _ => false,
    };

    private bool Holds(ChangeSet c)
    {
        try { return c.Steps.All(s => s.Holds(engine.System)); }
        catch (Exception ex)
        {
            // What cannot be read now is not reported as changed back.
            Log.Warn("Could not check " + c.Title + ".", ex);
            return true;
        }
    }

    private string NameOf(ChangeSet c)
    {
        string? tweak = engine.Find(c.RefId)?.Name;
        return c.Kind switch
        {
            "tweak" when tweak is not null => L.T(tweak),
            "restore" when tweak is not null => L.F($"Windows default: {L.T(tweak)}"),
            "startup" when c.Title.StartsWith("Startup off: ", StringComparison.Ordinal) => L.F($"{c.Title["Startup off: ".Length..]} starting with Windows"),
            "startup" when c.Title.StartsWith("Startup on: ", StringComparison.Ordinal) => L.F($"{c.Title["Startup on: ".Length..]} not starting with Windows"),
            _ => c.Title,
        };
    }
}
