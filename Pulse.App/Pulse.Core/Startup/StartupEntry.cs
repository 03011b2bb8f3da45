/*
 * One thing Windows starts when the user signs in, as the Startup page lists it.
 */
namespace Pulse.Core.Startup;

/// <summary>Where Windows keeps a startup entry.</summary>
public enum StartupSource { UserRunKey, MachineRunKey, MachineRunKey32, UserStartupFolder, CommonStartupFolder }

/// <summary>
/// A startup entry. Id stays the same across runs (the journal's RefId); Command is the Run value's
/// command, or the file's path for a Startup folder entry; SourceLabel is English that reads in
/// "Listed in {0}.".
/// </summary>
public sealed record StartupEntry(string Id, string Name, string Command, bool Enabled, StartupSource Source, string SourceLabel);
