/*
 * The setup's jobs, on the folders and registry entry Places names. The app's files travel inside
 * this exe as the embedded payload.zip. Install unpacks them into Fresh, renames Fresh to Ready,
 * swaps the installed folder out to Former and Ready in, then writes the Uninstall entry and the
 * shortcuts and deletes Former; Recover settles whatever an interrupted swap left. Uninstall takes
 * all of it away again, and RemoveMyself deletes the running uninstaller once it has exited.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Win32;

namespace Pulse.Setup;

internal static class Work
{
    private const string PayloadName = "payload.zip";

    /// <summary>Set once Uninstall deletes the data folder, so Note does not bring it back.</summary>
    private static bool _dataGone;

    /// <summary>The version of the app this setup carries, in three parts, for example 1.2.0.</summary>
    public static string Version => typeof(Work).Assembly.GetName().Version!.ToString(3);

    /// <summary>Bytes the installed files take: the payload's unpacked size, 0 without one.</summary>
    public static long Size
    {
        get
        {
            using var zip = OpenPayload();
            return zip?.Entries.Sum(entry => entry.Length) ?? 0;
        }
    }

    /// <summary>True when this exe carries the app and is not the installed uninstaller, which removes instead.</summary>
    public static bool CanInstall =>
        typeof(Work).Assembly.GetManifestResourceInfo(PayloadName) != null && !SamePath(Environment.ProcessPath, Places.Uninstaller);

    /// <summary>Whether the Uninstall entry exists, read afresh on every call.</summary>
    public static bool IsInstalled
    {
        get
        {
            using var root = Places.Registry;
            using var entry = root.OpenSubKey(Places.RegistryEntry);
            return entry != null;
        }
    }

    /// <summary>The DisplayVersion of the Uninstall entry, or null when there is none.</summary>
    public static System.Version? InstalledVersion
    {
        get
        {
            using var root = Places.Registry;
            using var entry = root.OpenSubKey(Places.RegistryEntry);
            return System.Version.TryParse(entry?.GetValue("DisplayVersion") as string, out var version) ? version : null;
        }
    }

    /// <summary>Installs, or updates in place, reporting progress from 0 to 1.</summary>
    public static void Install(bool desktop, Action<double> progress)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
            throw new SetupException(Say.T("Pulse needs Windows 10 (version 1809 or later) or Windows 11."));

        // Settles what an earlier attempt left (Try again comes straight here), then refuses any
        // of the four folders that is someone else's.
        Recover();
        foreach (string folder in new[] { Places.Program, Places.Fresh, Places.Ready, Places.Former })
            if (Directory.Exists(folder) && !IsPulse(folder))
                throw new SetupException(Say.F("There is already a folder called {0}, and it is not Pulse. Move it away and try again.", folder));

        // The uninstaller goes in first, so even a half-unpacked Fresh is recognisably Pulse's.
        Directory.CreateDirectory(Places.Fresh);
        File.Copy(Environment.ProcessPath!, Path.Combine(Places.Fresh, "Uninstall.exe"));
        using (var zip = OpenPayload()!)
        {
            long total = Math.Max(1, zip.Entries.Sum(entry => entry.Length)), done = 0;
            foreach (var entry in zip.Entries)
            {
                string file = Path.Combine(Places.Fresh, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // A name ending in a slash is a folder, already made above.
                if (entry.Name.Length > 0) entry.ExtractToFile(file, overwrite: true);
                done += entry.Length;
                progress(0.9 * done / total);
            }
        }
        Directory.Move(Places.Fresh, Places.Ready);

        if (CountRunning() > 0)
            throw new SetupException(Say.T("Pulse was opened again. Close it, then try again."));

        // A folder with a file in use cannot be renamed; Recover then puts the old files back.
        try
        {
            if (Directory.Exists(Places.Program)) Directory.Move(Places.Program, Places.Former);
            Directory.Move(Places.Ready, Places.Program);
        }
        catch (Exception failed) when (failed is IOException or UnauthorizedAccessException)
        {
            Recover();
            throw new SetupException(Say.T("Some of Pulse's files are in use. Close Pulse for every user of this PC, then try again."), failed);
        }
        progress(0.95);

        WriteEntry();
        string description = Say.T("Pulse, the Windows optimizer that shows its work");
        Shortcut.Write(Places.StartMenu, Places.App, description);
        // An update passes false and so leaves an existing desktop shortcut as it is.
        if (desktop) Shortcut.Write(Places.Desktop, Places.App, description);

        if (Directory.Exists(Places.Former)) Directory.Delete(Places.Former, true);
        progress(1);
    }

    /// <summary>The Uninstall entry that Apps &amp; features lists.</summary>
    private static void WriteEntry()
    {
        using var root = Places.Registry;
        using var entry = root.CreateSubKey(Places.RegistryEntry);
        string uninstaller = "\"" + Places.Uninstaller + "\"";
        entry.SetValue("DisplayName", "Pulse");
        entry.SetValue("DisplayVersion", Version);
        entry.SetValue("Publisher", "getpulse.win");
        entry.SetValue("DisplayIcon", Places.App);
        entry.SetValue("InstallLocation", Places.Program);
        entry.SetValue("UninstallString", uninstaller);
        entry.SetValue("QuietUninstallString", uninstaller + " /S");
        entry.SetValue("EstimatedSize", (int)(Size / 1024), RegistryValueKind.DWord);
        entry.SetValue("NoModify", 1, RegistryValueKind.DWord);
        entry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Settles an interrupted install from the sibling folders it left, touching only folders that are Pulse's:
    /// an unfinished Fresh is deleted; Former goes back in place when the install folder is missing (the swap is
    /// rolled back) and is deleted when the new files are in (the swap is finished); a Ready that never went in is
    /// deleted.
    /// </summary>
    public static void Recover()
    {
        if (Directory.Exists(Places.Fresh) && IsPulse(Places.Fresh)) Directory.Delete(Places.Fresh, true);

        if (Directory.Exists(Places.Former) && IsPulse(Places.Former))
        {
            if (!Directory.Exists(Places.Program)) Directory.Move(Places.Former, Places.Program);
            else if (IsPulse(Places.Program)) Directory.Delete(Places.Former, true);
        }

        if (Directory.Exists(Places.Ready) && IsPulse(Places.Ready)) Directory.Delete(Places.Ready, true);
    }

    /// <summary>
    /// Removes the installed files (all but this running uninstaller), both shortcuts, the Uninstall entry and
    /// leftover sibling folders, and with <paramref name="data"/> the data folder too.
    /// </summary>
    public static void Uninstall(bool data, Action<double> progress)
    {
        // The files go first: when one is in use, the entry and shortcuts stay, so removal can be tried again.
        if (Directory.Exists(Places.Program) && IsPulse(Places.Program))
        {
            string[] entries = Directory.GetFileSystemEntries(Places.Program);
            for (int i = 0; i < entries.Length; i++)
            {
                if (Directory.Exists(entries[i])) Directory.Delete(entries[i], true);
                else if (!SamePath(entries[i], Environment.ProcessPath)) File.Delete(entries[i]);
                progress(0.8 * (i + 1) / entries.Length);
            }
        }

        File.Delete(Places.StartMenu);
        File.Delete(Places.Desktop);
        using (var root = Places.Registry) root.DeleteSubKeyTree(Places.RegistryEntry, throwOnMissingSubKey: false);

        foreach (string folder in new[] { Places.Fresh, Places.Ready, Places.Former })
            if (Directory.Exists(folder) && IsPulse(folder)) Directory.Delete(folder, true);

        if (data)
        {
            _dataGone = true;
            if (Directory.Exists(Places.Data)) Directory.Delete(Places.Data, true);
        }
        progress(1);
    }

    /// <summary>Every running Pulse, for any user of this PC; callers dispose them.</summary>
    public static List<Process> Running() => Process.GetProcessesByName("Pulse").ToList();

    private static int CountRunning()
    {
        var running = Running();
        running.ForEach(process => process.Dispose());
        return running.Count;
    }

    /// <summary>
    /// Waits up to <paramref name="timeout"/> for every Pulse to exit and returns true once none runs. With
    /// <paramref name="force"/>, first asks each to close and, after half the time, ends those still running.
    /// </summary>
    public static bool WaitForClosed(TimeSpan timeout, bool force)
    {
        var until = DateTime.UtcNow + timeout;
        var patience = DateTime.UtcNow + timeout / 2;
        if (force) Each(process => process.CloseMainWindow());

        while (CountRunning() > 0)
        {
            if (DateTime.UtcNow >= until) return false;
            if (force && DateTime.UtcNow >= patience) Each(process => process.Kill());
            Thread.Sleep(250);
        }
        return true;
    }

    /// <summary>Runs <paramref name="act"/> on each running Pulse; one that refuses (exited, or another user's) is passed over.</summary>
    private static void Each(Action<Process> act)
    {
        foreach (var process in Running())
            using (process)
            {
                try { act(process); }
                catch (Exception failed) when (failed is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
    }

    /// <summary>
    /// Once this process has exited, deletes the install folder with the uninstaller in it; a hidden PowerShell
    /// waits for the exit. Never throws.
    /// </summary>
    public static void RemoveMyself()
    {
        try
        {
            if (!Directory.Exists(Places.Program) || !IsPulse(Places.Program)) return;
            string folder = Places.Program.Replace("'", "''");
            var remove = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                // Not the install folder, which a working folder would hold open.
                WorkingDirectory = Environment.SystemDirectory,
            };
            remove.ArgumentList.Add("-NoProfile");
            remove.ArgumentList.Add("-NonInteractive");
            remove.ArgumentList.Add("-Command");
            remove.ArgumentList.Add($"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '{folder}' -Recurse -Force");
            Process.Start(remove)?.Dispose();
        }
        catch (Exception failed)
        {
            Note("The install folder could not be scheduled for deletion: " + failed.Message);
        }
    }

    /// <summary>
    /// The change sets still active in the journal (the engine's journal.json: an array of change sets, active
    /// while "RevertedAt" is null or missing); 0 when the file is missing or unreadable.
    /// </summary>
    public static int HeldChanges()
    {
        try
        {
            using var journal = JsonDocument.Parse(File.ReadAllText(Places.Journal));
            return journal.RootElement.EnumerateArray().Count(set =>
                !set.TryGetProperty("RevertedAt", out var reverted) || reverted.ValueKind == JsonValueKind.Null);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Appends a timestamped line to the setup log in the data folder's logs, or in the temporary folder once
    /// removal has deleted the data folder. Never throws.
    /// </summary>
    public static void Note(string text)
    {
        try
        {
            string file = _dataGone
                ? Path.Combine(Path.GetTempPath(), "Pulse setup.log")
                : Path.Combine(Places.Data, "logs", "setup.log");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.AppendAllText(file, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {text}{Environment.NewLine}");
        }
        catch (Exception)
        {
            // A note that cannot be written is lost; the setup goes on.
        }
    }

    /// <summary>
    /// Takes this failed attempt, caused by the PC rather than the release, off the record the app's updater
    /// keeps (update\attempts.txt in the data folder, one line per attempt: the version tried), so that it does
    /// not count toward giving up on this version: removes the last line equal to Version. Never throws.
    /// </summary>
    public static void DoNotCount()
    {
        try
        {
            string file = Path.Combine(Places.Data, "update", "attempts.txt");
            if (!File.Exists(file)) return;
            var lines = File.ReadAllLines(file).ToList();
            int last = lines.FindLastIndex(line => line.Trim() == Version);
            if (last < 0) return;
            lines.RemoveAt(last);
            File.WriteAllLines(file, lines);
        }
        catch (Exception failed)
        {
            Note("The failed attempt could not be taken off the update record: " + failed.Message);
        }
    }

    /// <summary>The embedded app files, or null when this setup was built without them.</summary>
    private static ZipArchive? OpenPayload() =>
        typeof(Work).Assembly.GetManifestResourceStream(PayloadName) is { } stream ? new ZipArchive(stream, ZipArchiveMode.Read) : null;

    /// <summary>A folder is Pulse's when it holds Pulse.exe or Uninstall.exe, or nothing at all.</summary>
    private static bool IsPulse(string folder) =>
        File.Exists(Path.Combine(folder, "Pulse.exe"))
        || File.Exists(Path.Combine(folder, "Uninstall.exe"))
        || !Directory.EnumerateFileSystemEntries(folder).Any();

    private static bool SamePath(string? one, string? other) =>
        one != null && other != null && string.Equals(Path.GetFullPath(one), Path.GetFullPath(other), StringComparison.OrdinalIgnoreCase);
}
