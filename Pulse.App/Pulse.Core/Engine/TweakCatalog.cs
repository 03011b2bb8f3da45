/*
 * Reads the tweaks and presets shipped as data (Data/catalog.json, embedded as
 * "Pulse.Core.catalog.json"): one JSON object with a "tweaks" list and a "presets" list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pulse.Core.Engine;

internal static class TweakCatalog
{
    private sealed record Data(List<Tweak> Tweaks, List<Preset> Presets);

    /// <summary>
    /// The embedded catalog is parsed only once, on the first Load, and every later call gets the
    /// same two lists. Lazy's default mode also keeps a failure, so a missing resource or a null
    /// result throws again on each later call.
    /// </summary>
    private static readonly Lazy<(IReadOnlyList<Tweak>, IReadOnlyList<Preset>)> Loaded = new(() =>
    {
        using Stream stream = typeof(TweakCatalog).Assembly.GetManifestResourceStream("Pulse.Core.catalog.json")
            ?? throw new InvalidOperationException("The tweak catalog is missing from Pulse.Core.");
        // Property names match whatever their case, enums are read from their names, and comments
        // in the JSON are skipped.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            AllowOutOfOrderMetadataProperties = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            Converters = { new JsonStringEnumConverter() },
        };
        Data data = JsonSerializer.Deserialize<Data>(stream, options) ?? throw new InvalidOperationException("The tweak catalog is empty.");
        return (data.Tweaks, data.Presets);
    });

    public static (IReadOnlyList<Tweak> Tweaks, IReadOnlyList<Preset> Presets) Load() => Loaded.Value;
}
