/*
 * Tests launcher release metadata and package extraction. LauncherReleasesTests signs a release
 * with a fresh P-256 key, verifies it with the exported public key, and checks that Validate
 * refuses out-of-range fields. LauncherArchiveTests builds small zip files in a temporary folder
 * and checks what LauncherArchive.Extract writes into the stage folder or refuses.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using MelbeDor.Shared.Updates;

namespace MelbeDor.Tests;

public class LauncherReleasesTests
{
    private static readonly LauncherRelease Release = new("1.4.2", "linux-x64", 1024, new string('a', 64));

    [Fact]
    public void SignedReleaseVerifiesAndAChangedPayloadIsRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = key.ExportSubjectPublicKeyInfoPem();
        var signed = LauncherReleases.Sign(Release, key);
        Assert.Equal(Release, LauncherReleases.Verify(signed, publicKey));
        // The payload is re-encoded with size 2048 but keeps the old signature, so verification
        // must fail.
        var changed = signed with { Payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(Release with { Size = 2048 })) };
        var error = Assert.Throws<InvalidDataException>(() => LauncherReleases.Verify(changed, publicKey));
        Assert.Equal("The launcher update signature is invalid.", error.Message);
    }

    /// <summary>
    /// Each row departs from 1.2.3, linux-x64, 1024 bytes and 64 'a' characters in one field: a
    /// leading zero, another runtime, zero size, one byte over the maximum, a 63-character hash, a
    /// non-hex character.
    /// </summary>
    [Theory]
    [InlineData("1.02.3", "linux-x64", 1024, 'a', 64)]
    [InlineData("1.2.3", "osx-x64", 1024, 'a', 64)]
    [InlineData("1.2.3", "linux-x64", 0, 'a', 64)]
    [InlineData("1.2.3", "linux-x64", LauncherReleases.MaximumArchiveSize + 1, 'a', 64)]
    [InlineData("1.2.3", "linux-x64", 1024, 'a', 63)]
    [InlineData("1.2.3", "linux-x64", 1024, 'g', 64)]
    public void ValidateRefusesBadMetadata(string version, string runtime, long size, char hex, int length) =>
        Assert.Throws<InvalidDataException>(() => LauncherReleases.Validate(new(version, runtime, size, new string(hex, length))));
}

public sealed class LauncherArchiveTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("melbedor-archive-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private string Stage => Path.Combine(folder, "stage");

    /// <summary>
    /// Each entry holds "content of " and its name, and the zip is finalized when it is disposed as
    /// the method returns.
    /// </summary>
    private string Archive(params string[] names)
    {
        var path = Path.Combine(folder, "package.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var name in names)
        {
            // Disposing the writer closes this entry before the next one is created, which Create
            // mode needs.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write("content of " + name);
        }
        return path;
    }

    [Fact]
    public void ExtractsThePublishedLauncherAndMakesItExecutable()
    {
        // The third argument names the launcher's app host, which outside Windows must get the
        // user execute bit.
        LauncherArchive.Extract(Archive("MelbeDor.Client", "MelbeDor.Client.dll", "runtimes/native.so"), Stage, "MelbeDor.Client");
        Assert.Equal("content of runtimes/native.so", File.ReadAllText(Path.Combine(Stage, "runtimes", "native.so")));
        if (!OperatingSystem.IsWindows())
            Assert.True(File.GetUnixFileMode(Path.Combine(Stage, "MelbeDor.Client")).HasFlag(UnixFileMode.UserExecute));
    }

    /// <summary>
    /// The rows cover a parent-directory escape, a backslash separator, two names differing only in
    /// case, a reserved device name, and a launcher under bin/ instead of the root.
    /// </summary>
    [Theory]
    [InlineData("unsafe or duplicate path", "../MelbeDor.Client")]
    [InlineData("unsafe or duplicate path", "bin\\MelbeDor.Client")]
    [InlineData("unsafe or duplicate path", "lib/a.dll", "LIB/A.DLL")]
    [InlineData("reserved filename", "lib/nul.txt")]
    [InlineData("published launcher at the archive root", "bin/MelbeDor.Client", "bin/MelbeDor.Client.dll")]
    public void RefusesUnsafeArchives(string message, params string[] names)
    {
        var error = Assert.Throws<InvalidDataException>(() => LauncherArchive.Extract(Archive(names), Stage, "MelbeDor.Client"));
        Assert.Contains(message, error.Message);
    }
}
