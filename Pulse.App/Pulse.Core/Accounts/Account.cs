/*
 * The small types around an account: the error the server answers with, the six-digit sign-up
 * code as somebody types it, the answer to a sign-up, and an invitation link.
 */
namespace Pulse.Core.Accounts;

/// <summary>
/// The server said no. <see cref="Exception.Message"/> is meant for the person at the PC, already
/// translated; <see cref="Status"/> is the HTTP status (401 is a wrong email or password).
/// </summary>
public sealed class AccountException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;

    /// <summary>What to say when the server cannot be reached at all.</summary>
    public static string Unreachable => L.T("Pulse could not reach its server. Try again later.");
}

public static class SignupCode
{
    /// <summary>
    /// The six digits somebody typed, without the spaces or dashes they may have typed between
    /// them; null when what is left is not six digits.
    /// </summary>
    public static string? Normalize(string? typed)
    {
        string digits = new((typed ?? "").Where(c => c is not (' ' or '-' or '\u2013' or '\u00A0')).ToArray());
        return digits.Length == 6 && digits.All(char.IsAsciiDigit) ? digits : null;
    }
}

/// <summary>What a sign-up gives back: the ticket that the emailed code confirms, and the code itself only from a test server.</summary>
public sealed record SignUpTicket(string Ticket, string? TestCode);

/// <summary>Somebody's invitation link (absolute), and how many people have joined through it.</summary>
public sealed record Invitation(string Url, int Joined);
