/*
 * A failure the user can act on (Pulse is open, a file is in use, a folder is in the way, Windows
 * is too old). Its message is already translated and is shown as it is.
 */
namespace Pulse.Setup;

/// <summary>A failure caused by the PC rather than the setup: shown as it is, and not counted against the release.</summary>
public sealed class SetupException : Exception
{
    public SetupException(string message, Exception? inner = null) : base(message, inner) { }
}
