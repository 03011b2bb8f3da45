/*
 * One moment in the change log's history strip: a change applied (+1) or reverted (-1), at local time.
 */
namespace Pulse.App;

/// <summary>A change applied (Delta +1) or reverted (Delta -1) at a local time.</summary>
public sealed record ChangeLogEvent(DateTime At, int Delta);
