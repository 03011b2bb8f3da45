/*
 * STAND-IN for Pulse's update feed, part of the stand-in AccountServer. Publish signs a manifest
 * with a TEST key this server makes up when it starts; the app's own key cannot check it, so only
 * an Updater built with PublicKey (as the tests build one) accepts its updates. Manifest, Signature
 * and Setup stay settable, so a test can tamper with what is served after it was signed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pulse.Stubs;

public sealed partial class AccountServer
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>The public half of the test key, as the base64 SubjectPublicKeyInfo the Updater takes.</summary>
    public string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    /// <summary>The manifest served, as JSON text; null while nothing is published.</summary>
    public string? Manifest { get; set; }

    /// <summary>The manifest's signature, in base64.</summary>
    public string? Signature { get; set; }

    /// <summary>The setup file served at the manifest's "setup" address.</summary>
    public byte[]? Setup { get; set; }

    /// <summary>Publishes <paramref name="setup"/> as Pulse <paramref name="version"/>, with a signed manifest.</summary>
    public void Publish(string version, byte[] setup)
    {
        Setup = setup;
        Manifest = JsonSerializer.Serialize(new
        {
            version,
            setup = $"update/PulseSetup-{version}.exe",
            sha256 = Convert.ToHexString(SHA256.HashData(setup)),
            size = setup.LongLength,
        }, Json);
        Signature = Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(Manifest), HashAlgorithmName.SHA256));
    }

    private (int, object?) Feed(string path)
    {
        if (Manifest is null || Signature is null) return Refuse(404, "Nothing is published.");
        if (path == "update/manifest.json")
            return (200, new { manifest = Convert.ToBase64String(Encoding.UTF8.GetBytes(Manifest)), signature = Signature });
        return path.EndsWith(".exe") && Setup is not null ? (200, Setup) : Refuse(404, "There is no such file.");
    }
}
