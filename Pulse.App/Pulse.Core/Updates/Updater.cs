/*
 * Pulse's self-update. The server's update/manifest.json is
 *   {"manifest": base64 of the manifest's UTF-8 JSON, "signature": base64 of its signature}
 * where the signature is ECDSA P-256 over SHA-256 of those bytes (IEEE P1363, r then s), checked
 * with the public key the app carries (a SubjectPublicKeyInfo in base64). The manifest is
 *   {"version": "2.1.0", "setup": "update/PulseSetup-2.1.0.exe", "sha256": hex, "size": bytes}
 * Fetch downloads the setup into the update folder and checks it against the manifest; Install
 * checks it again and hands over to it. Each install attempt appends the version it tried to
 * attempts.txt in that folder; the setup removes its line when it fails for a reason of its own,
 * and three lines for one release mean Pulse gives up on that release.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Pulse.Core.Updates;

/// <summary>A release the manifest describes.</summary>
public sealed record Release(Version Version, Uri Setup, string Sha256, long Size);

/// <summary>A newer release whose setup has been downloaded to <see cref="File"/> and checked.</summary>
public sealed record ReadyUpdate(Release Release, string File);

public sealed class Updater
{
    private const string SetupMutex = @"Global\getpulse.win.setup";
    private const int GiveUpAfter = 3;
    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    private sealed record Signed(string Manifest, string Signature);
    private sealed record Manifest(string Version, string Setup, string Sha256, long Size);

    private readonly Uri _server;
    private readonly string _folder;
    private readonly Func<ProcessStartInfo, bool> _start;
    private readonly byte[] _publicKey;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <param name="server">The update server (PulseServer.Current).</param>
    /// <param name="folder">Where setups are downloaded and attempts.txt is kept (DataDir\update).</param>
    /// <param name="current">The running Pulse's version.</param>
    /// <param name="start">Starts a setup and says whether it started; null for Process.Start.</param>
    /// <param name="publicKeyBase64">The key that checks the manifest's signature.</param>
    public Updater(Uri server, string folder, Version current, Func<ProcessStartInfo, bool>? start, string publicKeyBase64)
    {
        _server = server;
        _folder = folder;
        Current = current;
        _start = start ?? (info => { using var process = Process.Start(info); return process is not null; });
        _publicKey = Convert.FromBase64String(publicKeyBase64);
    }

    /// <summary>The running Pulse's version.</summary>
    public Version Current { get; }

    private string Attempts => Path.Combine(_folder, "attempts.txt");

    /// <summary>
    /// Reads the signed manifest and, when it names a newer Pulse, downloads its setup (progress
    /// 0..1, from any thread) and checks it. Null when nothing is newer. InvalidDataException when
    /// the signature, the size or the hash is wrong.
    /// </summary>
    public async Task<ReadyUpdate?> Fetch(Action<double> progress, CancellationToken cancel)
    {
        var signed = await _http.GetFromJsonAsync<Signed>(Page("update/manifest.json"), Json, cancel)
            ?? throw new InvalidDataException("The update manifest is empty.");
        byte[] bytes = Convert.FromBase64String(signed.Manifest);
        using (var key = ECDsa.Create())
        {
            key.ImportSubjectPublicKeyInfo(_publicKey, out _);
            if (!key.VerifyData(bytes, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256))
                throw new InvalidDataException("The update manifest's signature does not match Pulse's key.");
        }

        var manifest = JsonSerializer.Deserialize<Manifest>(bytes, Json) ?? throw new InvalidDataException("The update manifest is empty.");
        var release = new Release(Version.Parse(manifest.Version), Page(manifest.Setup), manifest.Sha256, manifest.Size);
        if (Full(release.Version) <= Full(Current)) return null;

        Directory.CreateDirectory(_folder);
        string file = Path.Combine(_folder, $"PulseSetup-{release.Version}.exe");
        // A setup downloaded by an earlier look that still checks out is not fetched again.
        if (!File.Exists(file) || !Matches(release, file))
        {
            await Download(release, file, progress, cancel);
            if (!Matches(release, file))
            {
                File.Delete(file);
                throw new InvalidDataException($"The downloaded setup of Pulse {release.Version} does not match its manifest.");
            }
        }

        progress(1);
        return new ReadyUpdate(release, file);
    }

    /// <summary>This release was tried three times already and did not install, so Pulse leaves it alone.</summary>
    public bool HasGivenUp(ReadyUpdate ready)
    {
        if (Full(ready.Release.Version) <= Full(Current) || !File.Exists(Attempts)) return false;
        string version = Tried(ready.Release.Version);
        return File.ReadLines(Attempts).Count(line => line.Trim() == version) >= GiveUpAfter;
    }

    /// <summary>
    /// Starts the checked setup with /update, plus /restart to reopen Pulse after it, and /S to run
    /// silently when nobody consented to a prompt. False when this release was given up on and
    /// nobody asked for it (the page still offers Update now then).
    /// Throws when the setup has gone, no longer matches, or cannot start.
    /// </summary>
    public bool Install(ReadyUpdate ready, bool relaunch, bool consent = false)
    {
        if (!consent && HasGivenUp(ready)) return false;
        if (!Matches(ready.Release, ready.File))
            throw new InvalidDataException($"The setup of Pulse {ready.Release.Version} has changed since it was checked.");

        Directory.CreateDirectory(_folder);
        File.AppendAllText(Attempts, Tried(ready.Release.Version) + Environment.NewLine);
        var info = new ProcessStartInfo(ready.File)
        {
            // With consent, the shell may show the UAC prompt; without, the setup inherits Pulse's rights.
            UseShellExecute = consent,
            Verb = consent ? "runas" : "",
            WorkingDirectory = _folder,
        };
        info.ArgumentList.Add("/update");
        if (relaunch) info.ArgumentList.Add("/restart");
        if (!consent) info.ArgumentList.Add("/S");
        return _start(info);
    }

    /// <summary>Whether a Pulse setup is running now (it holds the setup's machine-wide mutex).</summary>
    public static bool SetupIsRunning()
    {
        try
        {
            if (!Mutex.TryOpenExisting(SetupMutex, out var mutex)) return false;
            mutex.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    private Uri Page(string page) => Accounts.PulseServer.Page(_server, page);

    private async Task Download(Release release, string file, Action<double> progress, CancellationToken cancel)
    {
        using var response = await _http.GetAsync(release.Setup, HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        await using var from = await response.Content.ReadAsStreamAsync(cancel);
        await using var to = File.Create(file);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await from.ReadAsync(buffer, cancel)) > 0)
        {
            await to.WriteAsync(buffer.AsMemory(0, read), cancel);
            done += read;
            if (done > release.Size) break; // longer than the manifest says: the check below refuses it
            if (release.Size > 0) progress((double)done / release.Size);
        }
    }

    private static bool Matches(Release release, string file)
    {
        if (!File.Exists(file) || new FileInfo(file).Length != release.Size) return false;
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A version as attempts.txt holds it: three parts, as the setup's Work.Version, which DoNotCount matches.</summary>
    private static string Tried(Version v) => Full(v).ToString(3);

    /// <summary>A version with its missing parts as 0, so 2.1 and 2.1.0.0 compare equal.</summary>
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
