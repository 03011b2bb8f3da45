/*
 * What a smoke run does, read from the command line. --smoke alone runs the page pass over every
 * page; the other switches imply --smoke:
 *   --out DIR      where the pictures go (default DataDir\smoke)
 *   --pages A,B    only pages whose titles start with these names
 *   --tab KEY      the tab to show on each page, where it has one
 *   --size WxH     the window's size first
 *   --frames       five pictures while each page arrives
 *   --demo, --stress, --welcome   the optional passes
 *   --screen       pictures of the screen's pixels instead of rendered ones
 */
namespace Pulse.App;

public sealed class SmokeOptions
{
    public string? OutDir { get; set; }
    public string? Pages { get; set; }
    public string? Tab { get; set; }
    public string? Size { get; set; }
    public bool Frames { get; set; }
    public bool Demo { get; set; }
    public bool Stress { get; set; }
    public bool Welcome { get; set; }
    public bool Screen { get; set; }

    /// <summary>The options the switches ask for, or null when none asks for a smoke run.</summary>
    /// <exception cref="ArgumentException">A switch that takes a value came last.</exception>
    public static SmokeOptions? Parse(IReadOnlyList<string> args)
    {
        SmokeOptions options = new();
        var smoke = false;
        for (var i = 0; i < args.Count; i++)
        {
            string Value() => ++i < args.Count ? args[i] : throw new ArgumentException($"{args[i - 1]} needs a value.");
            switch (args[i].ToLowerInvariant())
            {
                case "--smoke": break;
                case "--out": options.OutDir = Value(); break;
                case "--pages": options.Pages = Value(); break;
                case "--tab": options.Tab = Value(); break;
                case "--size": options.Size = Value(); break;
                case "--frames": options.Frames = true; break;
                case "--demo": options.Demo = true; break;
                case "--stress": options.Stress = true; break;
                case "--welcome": options.Welcome = true; break;
                case "--screen": options.Screen = true; break;
                default: continue;
            }
            smoke = true;
        }
        return smoke ? options : null;
    }
}
