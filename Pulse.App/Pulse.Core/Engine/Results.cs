/*
 * What the engine hands back: the licence it is asked under, and the outcome of each operation,
 * batch and restore point, in words a user can read.
 */
namespace Pulse.Core.Engine;

/// <summary>When a change is felt: at once, after signing out, or after a restart.</summary>
public enum TakesEffect { AtOnce, AfterSignOut, AfterRestart }

/// <summary>
/// The plan Pro checks read. The host builds it over the account's confirmed plan, read afresh
/// each time; only tests build one that answers Pro.
/// </summary>
public sealed class License(Func<bool> isPro)
{
    public bool IsPro => isPro();
}

/// <summary>One tweak or change set: Skipped is a success that had nothing to do.</summary>
public sealed record OperationResult(string Id, bool Success, bool Skipped, string Message, TakesEffect TakesEffect = TakesEffect.AtOnce)
{
    internal static OperationResult Done(string id, string message, TakesEffect effect = TakesEffect.AtOnce) => new(id, true, false, message, effect);
    internal static OperationResult Skip(string id, string message) => new(id, true, true, message);
    internal static OperationResult Fail(string id, string message) => new(id, false, false, message);
}

/// <summary>Whether Windows made a restore point, and if not, why.</summary>
public sealed record RestorePointResult(bool Created, string Message);

/// <summary>The results in the order asked, and the restore point made first (null when none was asked for or needed).</summary>
public sealed record BatchResult(IReadOnlyList<OperationResult> Results, RestorePointResult? RestorePoint = null)
{
    public int Failed => Results.Count(r => !r.Success);
}
