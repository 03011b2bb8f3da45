/*
 * Checks Updater against the local AccountServer. Fetch compares the published manifest's version
 * with the running one, downloads the setup into the folder and verifies it against a public key.
 * Install checks the file again, hands a ProcessStartInfo to the injected starter, which here only
 * records it, and keeps a per-version attempt count in attempts.txt. Each test instance has its
 * own server and folder, both removed in Dispose.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Pulse.Core.Updates;
using Pulse.Stubs;

namespace Pulse.Core.Tests;

public sealed class UpdateTests : IDisposable
{
    private static readonly byte[] Setup = Encoding.UTF8.GetBytes(new string('x', 200_000));

    private readonly AccountServer _server = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("pulse-update-").FullName;
    private readonly List<ProcessStartInfo> _started = [];

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Builds an Updater for a given running version. Its starter records each ProcessStartInfo and
    /// reports success, and its key defaults to the server's own.
    /// </summary>
    private Updater Updater(string current = "1.2.0.0", string? key = null) =>
        new(_server.Address, _dir, new Version(current), info => { _started.Add(info); return true; }, key ?? _server.PublicKey);

    [Fact]
    public async Task ANewerReleaseIsDownloadedAndCheckedAndTheSameOneIsNot()
    {
        _server.Publish("1.3.0", Setup);
        double progress = 0;
        var ready = await Updater().Fetch(p => progress = p, CancellationToken.None);

        Assert.NotNull(ready);
        Assert.Equal(new Version(1, 3, 0), ready.Release.Version);
        Assert.Equal(Setup, File.ReadAllBytes(ready.File));
        // Progress ends at exactly 1 once the download completes.
        Assert.Equal(1, progress);
        // When the published version is already running, Fetch returns null.
        Assert.Null(await Updater(current: "1.3.0.0").Fetch(_ => { }, CancellationToken.None));
    }

    [Fact]
    public async Task ATamperedFileOrManifestOrAnotherKeyIsRefused()
    {
        _server.Publish("1.3.0", Setup);
        // The served setup differs from the published one in its last byte, so its check fails and
        // nothing is left in the folder.
        _server.Setup = [.. Setup[..^1], (byte)'y'];
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater().Fetch(_ => { }, CancellationToken.None));
        Assert.Empty(Directory.GetFiles(_dir));

        _server.Publish("1.3.0", Setup);
        // Editing the manifest text after Publish makes its check fail.
        _server.Manifest = _server.Manifest!.Replace("1.3.0", "1.4.0");
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater().Fetch(_ => { }, CancellationToken.None));

        _server.Publish("1.3.0", Setup);
        // A newly made P-256 key that did not come from the server is refused.
        string other = Convert.ToBase64String(ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo());
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater(key: other).Fetch(_ => { }, CancellationToken.None));
    }

    [Fact]
    public async Task InstallHandsOverWithItsSwitchesAndGivesUpAfterThreeAttempts()
    {
        // A four-part release is recorded in three parts, as the setup's DoNotCount looks for it.
        _server.Publish("1.3.0.0", Setup);
        var updater = Updater();
        var ready = (await updater.Fetch(_ => { }, CancellationToken.None))!;

        // A setup swapped after the check is never started; the next look fetches it again.
        File.WriteAllBytes(ready.File, Setup[..^1]);
        // Install checks the file again and throws on a changed setup instead of starting it.
        Assert.Throws<InvalidDataException>(() => updater.Install(ready, relaunch: true, consent: true));
        ready = (await updater.Fetch(_ => { }, CancellationToken.None))!;

        Assert.True(updater.Install(ready, relaunch: true, consent: true));
        // A relaunch with consent passes /update /restart, while an install without relaunch
        // passes /update /S.
        Assert.Equal(["/update", "/restart"], _started[0].ArgumentList);
        Assert.True(updater.Install(ready, relaunch: false));
        Assert.Equal(["/update", "/S"], _started[1].ArgumentList);
        // After two attempts it has not given up. The third makes HasGivenUp true, and a fourth
        // without consent is refused without starting anything.
        Assert.False(updater.HasGivenUp(ready));
        Assert.True(updater.Install(ready, relaunch: false));
        Assert.True(updater.HasGivenUp(ready));
        Assert.False(updater.Install(ready, relaunch: false));
        Assert.Equal(3, _started.Count);
        // All three starts are counted, one line each, under the three-part version.
        Assert.Equal(["1.3.0", "1.3.0", "1.3.0"], File.ReadAllLines(Path.Combine(_dir, "attempts.txt")));
        // Somebody pressing Update now is still heard after Pulse gave up on its own.
        Assert.True(updater.Install(ready, relaunch: true, consent: true));
        Assert.Equal(4, _started.Count);
    }
}
