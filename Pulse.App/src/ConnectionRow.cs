namespace Pulse.App;

/// <summary>One connection: its router, its path to the internet, and how busy it was.</summary>
public sealed record ConnectionRow(string Name, string Router, string Internet, string Busy);
