/*
 * Tests PackSync.ApplyAsync against a temporary instance folder, with downloads served from
 * memory. Pack hashes each content string and registers its bytes under that hash, and the
 * download callback writes those bytes to the staging path PackSync hands it. Tests apply
 * manifests in sequence to check updates and removals, seed-once files, conflict refusal, checksum
 * failure, path and link checks, and cleanup of leftover folders.
 */
using System.Security.Cryptography;
using System.Text;
using MelbeDor.Shared.Contracts.Instances;
using MelbeDor.Shared.Packs;

namespace MelbeDor.Tests;

public sealed class PackSyncTests : IDisposable
{
    /// <summary>
    /// This is the instance folder, fresh for each test and deleted by Dispose.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("melbedor-pack-").FullName;
    // What the download callback hands out, by hash; a test may swap an entry for other bytes.
    private readonly Dictionary<string, byte[]> served = [];

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// The defaults give a managed, enabled file for both sides. Size and Sha256 come from the
    /// UTF-8 bytes, so an entry matches what is served unless a test swaps the bytes.
    /// </summary>
    private PackFile Pack(string path, string content, PackFilePolicy policy = PackFilePolicy.Managed,
        bool client = true, bool server = true, bool enabled = true)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
        served[sha256] = bytes;
        return new(path, bytes.Length, sha256, policy, client, server, enabled);
    }

    /// <summary>
    /// This always applies the client side, and progress reports go to a Progress&lt;string&gt;
    /// with no handler.
    /// </summary>
    private Task ApplyAsync(bool prune, params PackFile[] files) =>
        PackSync.ApplyAsync(root, new PackManifest(files), server: false,
            (file, staging, token) => File.WriteAllBytesAsync(staging, served[file.Sha256], token),
            new Progress<string>(), CancellationToken.None, pruneUnmanagedModJars: prune);

    private string Read(string relative) => File.ReadAllText(Path.Combine(root, relative));

    private bool Exists(string relative) => File.Exists(Path.Combine(root, relative));

    [Fact]
    public async Task AppliesTheClientSideAndFollowsTheNextManifest()
    {
        // b.toml is client-only and is applied, server.jar is server-only and off.cfg is disabled,
        // so only a.jar and b.toml reach the folder.
        await ApplyAsync(false, Pack("mods/a.jar", "a1"), Pack("config/b.toml", "b", server: false),
            Pack("mods/server.jar", "s", client: false), Pack("config/off.cfg", "off", enabled: false));
        Assert.Equal("a1", Read("mods/a.jar"));
        Assert.Equal("b", Read("config/b.toml"));
        Assert.False(Exists("mods/server.jar") || Exists("config/off.cfg"));
        // A state file appears at the instance root after a successful apply.
        Assert.True(Exists(".melbedor-pack.json"));

        await ApplyAsync(false, Pack("mods/a.jar", "a2"));
        Assert.Equal("a2", Read("mods/a.jar"));
        // b.toml came from the previous manifest and is missing from this one, so it is deleted.
        Assert.False(Exists("config/b.toml"));
        // No staging or backup folder is left behind.
        Assert.Empty(Directory.GetDirectories(root, ".pack-*"));
    }

    [Fact]
    public async Task SeedOnceFileIsWrittenOnceAndThenLeftToTheOperator()
    {
        await ApplyAsync(false, Pack("config/seed.cfg", "default", PackFilePolicy.SeedOnce));
        // This plays the operator editing the seeded file.
        File.WriteAllText(Path.Combine(root, "config/seed.cfg"), "edited");
        await ApplyAsync(false, Pack("config/seed.cfg", "new default", PackFilePolicy.SeedOnce));
        Assert.Equal("edited", Read("config/seed.cfg"));
        // An empty manifest, which drops the entry, still leaves the seeded file in place.
        await ApplyAsync(false);
        Assert.Equal("edited", Read("config/seed.cfg"));
        // A SeedOnce entry under mods/ is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => ApplyAsync(false, Pack("mods/x.jar", "x", PackFilePolicy.SeedOnce)));
    }

    [Fact]
    public async Task UnmanagedFileInTheWayIsRefusedAndTheFolderStaysAsItWas()
    {
        Directory.CreateDirectory(Path.Combine(root, "config"));
        File.WriteAllText(Path.Combine(root, "config/mine.cfg"), "mine");
        // The conflict is found before anything is written: a.jar, listed first, is not installed
        // either.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            ApplyAsync(false, Pack("mods/a.jar", "a"), Pack("config/mine.cfg", "pack")));
        Assert.StartsWith("Unmanaged file conflicts with pack: config/mine.cfg", error.Message);
        Assert.Equal("mine", Read("config/mine.cfg"));
        Assert.False(Exists("mods/a.jar") || Exists(".melbedor-pack.json"));
        Assert.Empty(Directory.GetDirectories(root, ".pack-*"));
    }

    [Fact]
    public async Task StrayModJarsAreRemovedOnlyWhenPruning()
    {
        Directory.CreateDirectory(Path.Combine(root, "mods/old"));
        File.WriteAllText(Path.Combine(root, "mods/old/stray.jar"), "stray");
        File.WriteAllText(Path.Combine(root, "mods/notes.txt"), "notes");
        // Without pruning, a jar the pack never listed stays, even in a subfolder of mods.
        await ApplyAsync(false, Pack("mods/a.jar", "a"));
        Assert.True(Exists("mods/old/stray.jar"));
        await ApplyAsync(true, Pack("mods/a.jar", "a"));
        Assert.False(Exists("mods/old/stray.jar"));
        // Pruning removes only stray jars, so the text file and the listed jar both remain.
        Assert.True(Exists("mods/notes.txt") && Exists("mods/a.jar"));
    }

    [Fact]
    public async Task DownloadThatDoesNotMatchItsHashChangesNothing()
    {
        await ApplyAsync(false, Pack("mods/a.jar", "one"));
        var next = Pack("mods/a.jar", "two");
        // The manifest keeps the hash of "two" while the callback now hands out the bytes of
        // "bad".
        served[next.Sha256] = Encoding.UTF8.GetBytes("bad");
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => ApplyAsync(false, next));
        Assert.Equal("Checksum mismatch: mods/a.jar", error.Message);
        Assert.Equal("one", Read("mods/a.jar"));
    }

    /// <summary>
    /// A root-level file, a path under saves/, a .. segment, and the Windows device names CON and
    /// com1 in either case are each refused.
    /// </summary>
    [Theory]
    [InlineData("a.jar")]
    [InlineData("saves/world.dat")]
    [InlineData("mods/../a.jar")]
    [InlineData("mods/CON.jar")]
    [InlineData("config/com1.cfg")]
    public void ValidatePathRefusesUnsafePaths(string path) =>
        Assert.Throws<InvalidDataException>(() => PackSync.ValidatePath(path));

    [Fact]
    public async Task SymbolicLinkOnTheWayIsRefused()
    {
        var elsewhere = Directory.CreateDirectory(Path.Combine(root, "elsewhere")).FullName;
        // The link makes mods resolve to a folder outside the path PackSync was given.
        Directory.CreateSymbolicLink(Path.Combine(root, "mods"), elsewhere);
        await Assert.ThrowsAsync<InvalidDataException>(() => ApplyAsync(false, Pack("mods/a.jar", "a")));
        // Nothing was written through the link.
        Assert.Empty(Directory.GetFileSystemEntries(elsewhere));
    }

    [Fact]
    public void CleanupRemovesOnlyLeftOverStagingAndBackupFolders()
    {
        // Only the .pack-stage- and .pack-backup- prefixes count as leftovers, so .pack-other and
        // config must survive.
        foreach (var name in new[] { ".pack-stage-1", ".pack-backup-2", ".pack-other", "config" })
            Directory.CreateDirectory(Path.Combine(root, name));
        PackSync.CleanupTransientArtifacts(root);
        Assert.Equal([".pack-other", "config"], Directory.GetDirectories(root).Select(Path.GetFileName).Order());
    }
}
