using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using MelbeDor.Shared.Updates;

namespace MelbeDor.UpdateServer;

/// <summary>
/// Stand-in for the MelbeDor update server: the two routes the setup program calls, for one
/// launcher package made by zipping a published launcher folder.
/// </summary>
public static class UpdateServerStub
{
    /// <summary>The development signing key, copied beside the built stand-in.</summary>
    public static ECDsa DevelopmentKey()
    {
        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "development-key.pem")));
        return key;
    }

    /// <summary>The update server address in the setup program's Settings.json.</summary>
    public static string ApiBaseUrl(Stream settings) =>
        JsonDocument.Parse(settings).RootElement.GetProperty("ApiBaseUrl").GetString()!;

    public static WebApplication Create(string url, string launcherFolder, ECDsa key)
    {
        using var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(launcherFolder, zip);
        var package = zip.ToArray();
        // The folder was published on this machine, so it serves this machine's runtime; its
        // version is the one the package's MelbeDor.Client.dll really carries.
        var version = AssemblyName.GetAssemblyName(Path.Combine(launcherFolder, "MelbeDor.Client.dll")).Version!.ToString(3);
        var release = new LauncherRelease(version, RuntimeInformation.RuntimeIdentifier, package.Length,
            Convert.ToHexStringLower(SHA256.HashData(package)));
        var signed = LauncherReleases.Sign(release, key);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.MapGet("api/launcher/releases/{runtime}", (string runtime) =>
            runtime == release.Runtime ? Results.Ok(signed) : Results.NotFound());
        app.MapGet("api/launcher/packages/{runtime}/{sha256}", (string runtime, string sha256) =>
            runtime == release.Runtime && sha256 == release.Sha256 ? Results.File(package, "application/zip") : Results.NotFound());
        return app;
    }
}
