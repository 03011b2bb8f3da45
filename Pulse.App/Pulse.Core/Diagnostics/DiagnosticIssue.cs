/*
 * One finding of the diagnosis scan: what a check found, how much it matters, and how it is fixed.
 * Passes are findings too, so the page can list what is fine.
 */
using Pulse.Core.Engine;

namespace Pulse.Core.Diagnostics;

/// <summary>Pass: fine. Info: worth knowing (about the hardware itself). Problem: holding the PC back.</summary>
public enum Severity { Pass, Info, Problem }

/// <summary>
/// How a finding is fixed: not at all, by steps the user follows, by a tweak, by a display's
/// refresh rate, or on the Startup or Cleanup page.
/// </summary>
public enum FixKind { None, Manual, RunTweak, RefreshRate, OpenStartup, OpenCleanup }

/// <summary>
/// A finding. Ids: "repair.&lt;name&gt;" for a protection that is off (always a Problem), "repairs"
/// when all are on, "gamemode.off" for Game Mode, "display.hz.&lt;device&gt;" per display; the first
/// dot-part of the rest names the check (memory, display, disk, gpu, startup, power, battery).
/// </summary>
/// <param name="Title">Translated.</param>
/// <param name="Detail">Translated; may be empty.</param>
/// <param name="FixLabel">The fix button's translated label; null: no button.</param>
/// <param name="TweakId">The tweak a RunTweak fix applies.</param>
/// <param name="DisplayDevice">The display (\\.\DISPLAYn) a RefreshRate fix sets.</param>
/// <param name="TargetHz">The rate a RefreshRate fix sets: the best the display offers.</param>
public sealed record DiagnosticIssue(
    string Id,
    string Title,
    string Detail,
    Severity Severity,
    Impact Impact = Impact.Low,
    FixKind Fix = FixKind.None,
    string? FixLabel = null,
    string? TweakId = null,
    string? DisplayDevice = null,
    int TargetHz = 0)
{
    /// <summary>The steps of a Manual fix, translated; empty for the others.</summary>
    public IReadOnlyList<string> ManualSteps { get; init; } = [];
}
