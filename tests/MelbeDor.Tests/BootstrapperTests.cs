/*
 * Tests the built setup program end to end. Each run copies the launcher files into a folder under
 * a temporary home and serves them through UpdateServerStub, signed with a key the test chooses.
 * It then starts the setup program as a child process with XDG_DATA_HOME set to that home and
 * collects its exit code and output. The tests then check what ended up in the install folder.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using MelbeDor.UpdateServer;

namespace MelbeDor.Tests;

/// <summary>
/// Runs the built setup program with its data folder in a temporary directory, against the stand-in
/// update server on the embedded Settings.json address. One class, so the runs never share the port.
/// </summary>
public sealed class BootstrapperTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own home, and Dispose
    /// deletes it along with everything installed there.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("melbedor-tests-").FullName;

    /// <summary>
    /// This is where the setup program is expected to install the launcher when XDG_DATA_HOME is
    /// home.
    /// </summary>
    private string Install => Path.Combine(home, "melbedor-launcher", "app");

    public void Dispose() => Directory.Delete(home, true);

    /// <summary>
    /// Returns the exit code and stdout followed by stderr as one string, so assertions can search
    /// both.
    /// </summary>
    private async Task<(int Code, string Output)> RunAsync(ECDsa signingKey, params string[] args)
    {
        // The stand-in launcher is built beside the tests; its files make the served package.
        var launcher = Path.Combine(home, "published-launcher");
        Directory.CreateDirectory(launcher);
        // These three files run the launcher through its app host. UpdateServerStub.Create also
        // reads the release version from MelbeDor.Client.dll.
        foreach (var name in new[] { "MelbeDor.Client", "MelbeDor.Client.dll", "MelbeDor.Client.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(launcher, name), true);
        // Reading the setup program's own embedded Settings.json puts the server on the address
        // the program will call.
        using var settings = Assembly.Load("MelbeDor.Bootstrapper").GetManifestResourceStream("MelbeDor.Bootstrapper.Settings.json")!;
        await using var server = UpdateServerStub.Create(UpdateServerStub.ApiBaseUrl(settings), launcher, signingKey);
        await server.StartAsync();
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "MelbeDor.Bootstrapper"), args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.Environment["XDG_DATA_HOME"] = home;
        using var process = Process.Start(start)!;
        // Both pipes are drained while the process runs, since waiting for exit first could stall
        // once a pipe buffer fills.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // The server stops only after the process has exited, and await using then disposes it.
        await server.StopAsync();
        return (process.ExitCode, await output + await error);
    }

    // GetRuntime refuses machines that are not x86_64; there every run must end in that refusal.
    private static bool RefusedArchitecture(int code, string output)
    {
        if (RuntimeInformation.ProcessArchitecture == Architecture.X64) return false;
        Assert.Equal(1, code);
        Assert.Contains("x86_64 computers only", output);
        return true;
    }

    [Fact]
    public async Task FreshInstallStartsTheLauncherAndKeepsItsSettings()
    {
        // A folder holding only the user's settings has no launcher installed yet.
        Directory.CreateDirectory(Install);
        File.WriteAllText(Path.Combine(Install, "launcher.settings.json"), "{\"Theme\":\"dark\"}");
        using var key = UpdateServerStub.DevelopmentKey();
        var (code, output) = await RunAsync(key);
        if (RefusedArchitecture(code, output)) return;
        Assert.Equal(0, code);
        Assert.Contains("Downloading MelbeDor Launcher", output);
        // 1.0.0 is the version of the copied MelbeDor.Client.dll, which both the served release
        // and the launcher's own output report.
        Assert.Contains("MelbeDor Launcher 1.0.0 started from " + Install, output);
        Assert.True(File.Exists(Path.Combine(Install, "MelbeDor.Client.dll")));
        Assert.Equal("{\"Theme\":\"dark\"}", File.ReadAllText(Path.Combine(Install, "launcher.settings.json")));
        // The download, the staging folder and the lock are gone.
        Assert.Equal([Install], Directory.GetFileSystemEntries(Path.GetDirectoryName(Install)!));
    }

    [Fact]
    public async Task InstallOnlyDoesNotStartTheLauncher()
    {
        using var key = UpdateServerStub.DevelopmentKey();
        var (code, output) = await RunAsync(key, "--install-only");
        if (RefusedArchitecture(code, output)) return;
        Assert.Equal(0, code);
        Assert.Contains("MelbeDor Launcher is installed.", output);
        Assert.DoesNotContain("started from", output);
        Assert.True(File.Exists(Path.Combine(Install, "MelbeDor.Client")));
    }

    [Fact]
    public async Task InstalledLauncherIsStartedWithoutDownloading()
    {
        using var key = UpdateServerStub.DevelopmentKey();
        // The first run installs without starting the launcher, so the second must find that
        // install and start it.
        await RunAsync(key, "--install-only");
        var (code, output) = await RunAsync(key);
        if (RefusedArchitecture(code, output)) return;
        Assert.Equal(0, code);
        Assert.DoesNotContain("Downloading", output);
        Assert.Contains("MelbeDor Launcher 1.0.0 started from " + Install, output);
    }

    [Fact]
    public async Task ReleaseSignedWithAnotherKeyIsRefusedAndNothingIsInstalled()
    {
        // The server signs with this fresh key instead of the development key, so verification
        // fails and not even the install folder is created.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (code, output) = await RunAsync(otherKey);
        if (RefusedArchitecture(code, output)) return;
        Assert.Equal(1, code);
        Assert.Contains("The launcher update signature is invalid.", output);
        Assert.False(Directory.Exists(Install));
    }
}
