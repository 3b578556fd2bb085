/*
 * Installs or starts the launcher for the current user. It reads an embedded update address and
 * verification key, then fetches signed release metadata for this platform. When no client is
 * present, InstallAsync installs one; otherwise Windows registration is refreshed and the existing
 * client starts. InstallAsync streams the package to a temporary archive while checking the signed
 * size and SHA-256. It then extracts to a staging folder, checks the client version and swaps the
 * folder into place under a lock file. Any exception ends in BootstrapperProgress.Fail and exit
 * code 1.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using MelbeDor.Shared.Updates;

namespace MelbeDor.Bootstrapper;

internal static class Program
{
    private const string PublicKeyResource = "MelbeDor.Bootstrapper.PublicKey.pem";
    private const string SettingsResource = "MelbeDor.Bootstrapper.Settings.json";

    [STAThread]
    public static async Task<int> Main(string[] args)
    {
        // An ordinal match of the exact flag; with it, the client is installed or registered but
        // not started.
        var installOnly = args.Contains("--install-only", StringComparer.Ordinal);
        using var progress = new BootstrapperProgress();
        try
        {
            progress.Report("Checking the latest MelbeDor Launcher…", null);
            var runtime = GetRuntime();
            var settings = ReadResource<BootstrapperSettings>(SettingsResource);
            var publicKey = ReadTextResource(PublicKeyResource);
            var baseAddress = ValidateBaseAddress(settings.ApiBaseUrl);
            // Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode. The
            // client has no overall timeout because each request carries its own token: 30 seconds
            // here, 20 minutes for the package.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var http = new HttpClient(handler)
            {
                BaseAddress = baseAddress,
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };

            using (var checkTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            using (var response = await http.GetAsync("api/launcher/releases/" + runtime,
                       HttpCompletionOption.ResponseHeadersRead, checkTimeout.Token))
            {
                response.EnsureSuccessStatusCode();
                // Buffers at most 64 KiB of metadata, so a larger body fails before any JSON is
                // parsed.
                await response.Content.LoadIntoBufferAsync(65536L, checkTimeout.Token);
                var signed = await response.Content
                    .ReadFromJsonAsync<SignedLauncherRelease>(checkTimeout.Token)
                    ?? throw new InvalidDataException("The update server returned no release metadata.");
                // The release Verify returns must name the runtime this process asked for.
                var release = LauncherReleases.Verify(signed, publicKey);
                if (release.Runtime != runtime)
                    throw new InvalidDataException("The release targets a different platform.");

                var install = GetInstallDirectory();
                var executable = Path.Combine(install, OperatingSystem.IsWindows()
                    ? "MelbeDor.Client.exe" : "MelbeDor.Client");
                var installedVersion = GetInstalledVersion(executable, install);
                // An existing client is kept at whatever version it has. Only a missing executable
                // or an unreadable or unversioned assembly leads to a fresh install.
                if (installedVersion is null)
                    await InstallAsync(http, release, runtime, install, progress, !installOnly, CancellationToken.None);
                else
                {
                    if (OperatingSystem.IsWindows()) WindowsIntegration.Register(install, installedVersion);
                    if (!installOnly)
                    {
                        progress.Report("Starting MelbeDor Launcher…", 100);
                        StartLauncher(install);
                    }
                }
                return 0;
            }
        }
        catch (Exception exception)
        {
            progress.Fail("MelbeDor Launcher could not be installed.\n\n" + FriendlyMessage(exception));
            return 1;
        }
    }

    private static async Task InstallAsync(HttpClient http, LauncherRelease release, string runtime,
        string install, BootstrapperProgress progress, bool launch, CancellationToken token)
    {
        // The lock, archive and staging folder sit beside the install folder, so the final
        // Directory.Move stays within one directory.
        var parent = Directory.GetParent(install)?.FullName
            ?? throw new InvalidOperationException("Invalid installation directory.");
        Directory.CreateDirectory(parent);
        // Held until the method returns, so a second bootstrapper cannot open the lock file and
        // stops with the in-progress message.
        await using var installLock = AcquireInstallLock(parent);
        var id = Guid.NewGuid().ToString("N");
        var archive = Path.Combine(parent, ".melbedor-download-" + id + ".zip");
        var stage = Path.Combine(parent, ".melbedor-stage-" + id);
        var installed = false;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromMinutes(20));
            using var response = await http.GetAsync("api/launcher/packages/" + runtime + "/" +
                    release.Sha256.ToLowerInvariant(), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync(timeout.Token))
            await using (var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long copied = 0;
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                int read;
                while ((read = await input.ReadAsync(buffer, timeout.Token)) != 0)
                {
                    copied += read;
                    // Checked for each chunk, so an oversized body is rejected before the chunk
                    // that crosses the signed size is written.
                    if (copied > release.Size) throw new InvalidDataException("The download exceeds its signed size.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                    // For example, a signed size of 10,000,000 bytes with 2,500,000 copied reports
                    // 25%.
                    progress.Report("Downloading MelbeDor Launcher…", 100.0 * copied / release.Size);
                }
                // Convert.ToHexString yields upper-case hex, hence the case-insensitive
                // comparison. A short download fails here even though every chunk passed the size
                // check.
                if (copied != release.Size || !Convert.ToHexString(hash.GetHashAndReset())
                        .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The launcher download is incomplete or has an invalid checksum.");
            }

            progress.Report("Installing MelbeDor Launcher…", null);
            var clientName = OperatingSystem.IsWindows() ? "MelbeDor.Client.exe" : "MelbeDor.Client";
            LauncherArchive.Extract(archive, stage, clientName, token);
            var actualVersion = AssemblyName.GetAssemblyName(
                Path.Combine(stage, "MelbeDor.Client.dll")).Version?.ToString(3);
            if (actualVersion != release.Version)
                throw new InvalidDataException("The downloaded launcher version does not match its signed release.");
            var oldSettings = Path.Combine(install, "launcher.settings.json");
            if (File.Exists(oldSettings))
                File.Copy(oldSettings, Path.Combine(stage, "launcher.settings.json"), overwrite: true);
            // The old folder is deleted first. installed turns true only after the move, so the
            // catch block deletes the folder only when it holds the new copy.
            if (Directory.Exists(install)) Directory.Delete(install, recursive: true);
            Directory.Move(stage, install);
            installed = true;
            if (OperatingSystem.IsWindows()) WindowsIntegration.Register(install, release.Version);
            if (launch)
            {
                progress.Report("Starting MelbeDor Launcher…", 100);
                StartLauncher(install);
            }
            else progress.Report("MelbeDor Launcher is installed.", 100);
        }
        catch
        {
            // After the move, any later failure such as registration or a launcher that won't
            // start removes the new install and its entry, leaving nothing half-registered.
            if (installed && Directory.Exists(install)) Directory.Delete(install, recursive: true);
            if (installed && OperatingSystem.IsWindows()) WindowsIntegration.Unregister();
            throw;
        }
        finally
        {
            // After a successful move the stage path no longer exists, so only the archive is
            // removed.
            if (File.Exists(archive)) File.Delete(archive);
            if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
        }
    }

    private static FileStream AcquireInstallLock(string parent)
    {
        try
        {
            // FileShare.None makes any second open fail with IOException while this stream lives,
            // and DeleteOnClose removes the file on dispose.
            return new FileStream(Path.Combine(parent, ".melbedor-bootstrapper.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 1, FileOptions.DeleteOnClose);
        }
        catch (IOException exception)
        {
            throw new IOException("Another MelbeDor Launcher installation is already in progress.", exception);
        }
    }

    private static string? GetInstalledVersion(string executable, string install)
    {
        if (!File.Exists(executable)) return null;
        try
        {
            var assembly = Path.Combine(install, "MelbeDor.Client.dll");
            return AssemblyName.GetAssemblyName(assembly).Version?.ToString(3);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or BadImageFormatException)
        { return null; }
    }

    private static void StartLauncher(string install)
    {
        var path = Path.Combine(install, OperatingSystem.IsWindows() ? "MelbeDor.Client.exe" : "MelbeDor.Client");
        var startInfo = new ProcessStartInfo(path) { WorkingDirectory = install, UseShellExecute = true };
        using var process = Process.Start(startInfo) ?? throw new IOException("The installed launcher could not start.");
        // A client still running after 1.5 seconds, or one that exited with code 0, counts as
        // started; only a quick non-zero exit is an error.
        if (process.WaitForExit(1500) && process.ExitCode != 0)
            throw new IOException("The installed launcher exited immediately.");
    }

    private static string GetInstallDirectory()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "MelbeDor Launcher");
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A blank or unset XDG_DATA_HOME falls back to ~/.local/share.
        if (string.IsNullOrWhiteSpace(dataHome))
            dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        return Path.Combine(dataHome, "melbedor-launcher", "app");
    }

    private static string GetRuntime()
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            throw new PlatformNotSupportedException("This installer supports x86_64 computers only.");
        if (OperatingSystem.IsWindows()) return "win-x64";
        if (OperatingSystem.IsLinux()) return "linux-x64";
        throw new PlatformNotSupportedException("This operating system is not supported.");
    }

    private static Uri ValidateBaseAddress(string value)
    {
        // HTTPS is accepted for any host and plain HTTP only for loopback addresses; a null or
        // relative value fails TryCreate.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new InvalidDataException("The installer has an invalid update address.");
        // The trailing slash makes relative request paths extend a base path; without it, the last
        // base segment would be replaced by the request path.
        return new Uri(uri.AbsoluteUri.EndsWith('/') ? uri.AbsoluteUri : uri.AbsoluteUri + "/");
    }

    private static T ReadResource<T>(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("The installer is missing embedded configuration.");
        // With default options, names match case-sensitively; a missing ApiBaseUrl stays null,
        // which ValidateBaseAddress then rejects.
        return JsonSerializer.Deserialize<T>(stream)
            ?? throw new InvalidDataException("Invalid embedded installer configuration.");
    }

    private static string ReadTextResource(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("The installer is missing its verification key.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Token timeouts surface as TaskCanceledException. Non-success status codes from
    /// EnsureSuccessStatusCode are HttpRequestException too, so they read as an unreachable server.
    /// </summary>
    private static string FriendlyMessage(Exception exception) => exception switch
    {
        HttpRequestException => "The update server could not be reached. Check the internet connection and try again.",
        TaskCanceledException => "The download timed out. Check the internet connection and try again.",
        _ => exception.Message
    };

    private sealed record BootstrapperSettings(string ApiBaseUrl);
}
