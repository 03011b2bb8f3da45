/*
 * What this version of Pulse brings, for the dashboard's card after an update and the Settings
 * page's button. The notes ship with the app as the resource Pulse.WhatIsNew.txt, one note a line,
 * in English; each is shown through L.T.
 */
using System.Reflection;
using Pulse.Core;

namespace Pulse.App;

public static class WhatIsNew
{
    private static readonly Lazy<IReadOnlyList<string>> _notes = new(Read);

    /// <summary>This version, as three parts ("1.0.0").</summary>
    public static string Version { get; } = typeof(WhatIsNew).Assembly.GetName().Version?.ToString(3) ?? "";

    /// <summary>This version's notes, in the current language.</summary>
    public static IReadOnlyList<string> Notes => _notes.Value.Select(L.T).ToList();

    /// <summary>Lists the notes in a dialog with a single Close button.</summary>
    public static void Show(IDialogs dialogs) =>
        dialogs.Tell(L.F($"What is new in Pulse {Version}"), string.Join("\n", Notes.Select(n => "• " + n)));

    private static IReadOnlyList<string> Read()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pulse.WhatIsNew.txt");
        if (stream is null) return [];
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }
}
