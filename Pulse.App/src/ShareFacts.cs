/*
 * An immutable record carrying passed, fixed and settings counts alongside tally cells.
 */
namespace Pulse.App;

public sealed record ShareFacts(
    int Passed, IReadOnlyList<TallyCell> Tally, int Fixed, int Settings);
