/*
 * The log: one line per event, appended to a file a day under PulsePaths.LogDir. Thread-safe, and
 * it never throws: a log that cannot be written is simply not written.
 */
using System.Globalization;

namespace Pulse.Core;

public static class Log
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            string line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level} {message}";
            if (ex is not null) line += Environment.NewLine + ex;
            lock (Gate)
            {
                Directory.CreateDirectory(PulsePaths.LogDir);
                File.AppendAllText(Path.Combine(PulsePaths.LogDir, $"pulse-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
        }
        catch
        {
            // Logging must never be the reason something fails.
        }
    }
}
