namespace Pulse.App;

/// <summary>
/// What is behind a small label in the games table: its icon, title and text.
/// </summary>
public sealed record GameColumn(string IconKey, string Title, string Text);
