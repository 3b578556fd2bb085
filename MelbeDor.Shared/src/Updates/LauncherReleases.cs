/*
 * Checks and signs launcher release metadata, and verifies it with ECDSA over SHA-256. Sign
 * validates the release, serializes it to JSON and signs those exact bytes. Verify checks the
 * signature on the decoded bytes before deserializing, then validates again. It accepts no
 * envelope whose payload fails the same rules used when signing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace MelbeDor.Shared.Updates;
public static partial class LauncherReleases
{
    /// <summary>
    /// 1L&lt;&lt;30 is 1,073,741,824 bytes.
    /// </summary>
    public const long MaximumArchiveSize=1L<<30;public static readonly string[] Runtimes=["linux-x64","linux-arm64","win-x64","win-arm64"];
    [GeneratedRegex("^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)$")]private static partial Regex VersionPattern();
    public static Version ParseVersion(string value)
    {
        // The pattern forbids leading zeros and extra parts. TryParse still rejects matches that
        // overflow an int, such as "99999999999.0.0".
        if(!VersionPattern().IsMatch(value)||!Version.TryParse(value,out var version))throw new InvalidDataException("Launcher version must use a.b.c format.");
        return version;
    }
    public static LauncherRelease Validate(LauncherRelease release)
    {
        ParseVersion(release.Version);
        // The hash must be 64 hex characters (32 bytes), and either letter case passes.
        if(!Runtimes.Contains(release.Runtime,StringComparer.Ordinal)||release.Size<=0||release.Size>MaximumArchiveSize||release.Sha256.Length!=64||!release.Sha256.All(Uri.IsHexDigit))throw new InvalidDataException("Invalid launcher release metadata.");
        return release;
    }
    public static SignedLauncherRelease Sign(LauncherRelease release,ECDsa key)
    {
        var payload=JsonSerializer.SerializeToUtf8Bytes(Validate(release));
        // The signature covers the serialized bytes themselves, so a verifier must check these
        // bytes rather than a re-serialization.
        return new(Convert.ToBase64String(payload),Convert.ToBase64String(key.SignData(payload,HashAlgorithmName.SHA256)));
    }
    public static LauncherRelease Verify(SignedLauncherRelease envelope,string publicKey)
    {
        var payload=Convert.FromBase64String(envelope.Payload);using var ecdsa=ECDsa.Create();
        ecdsa.ImportFromPem(publicKey);
        if(!ecdsa.VerifyData(payload,Convert.FromBase64String(envelope.Signature),HashAlgorithmName.SHA256))throw new InvalidDataException("The launcher update signature is invalid.");
        return Validate(JsonSerializer.Deserialize<LauncherRelease>(payload)??throw new InvalidDataException("Missing launcher release metadata."));
    }
}
