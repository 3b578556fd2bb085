/*
 * Brings a directory tree in line with a pack manifest, keeping the files selected for the client
 * or server side. It validates every path, size and hash up front, then downloads changed files
 * into a staging folder and verifies them. Every target about to change is backed up, after which
 * deletions and copies are applied, and the backups are restored if applying fails. Path safety
 * rests on ValidatePath limiting relative paths to a fixed set of top-level folders and on
 * SafeTarget rejecting symbolic links. A state file in the root records the last applied files and
 * decides which existing files the pack owns.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MelbeDor.Shared.Contracts.Instances;

namespace MelbeDor.Shared.Packs;

public static class PackSync
{
    /// <summary>
    /// Per-file cap of 512 MiB (536,870,912 bytes), checked in ApplyAsync against each file's
    /// declared size.
    /// </summary>
    public const long MaxFileSize = 512L * 1024 * 1024;

    public static string ValidatePath(string path)
    {
        // Windows-forbidden characters and reserved names are rejected so that
        // packs stay portable between platforms.
        var parts = path.Split('/');
        // At least two segments are required, so "mods" alone or "mods/" (empty last segment) is
        // rejected. Trailing dots and spaces are refused as well.
        if (parts.Length < 2 || parts.Any(p => p.Length == 0 || p is "." or ".." ||
            p.Any(c => char.IsControl(c) || "\\:<>\"|?*".Contains(c)) ||
            p.EndsWith('.') || p.EndsWith(' ')))
            throw new InvalidDataException("Unsupported pack path: " + path);
        // The folder check is case-sensitive, so "Mods/a.jar" is rejected even though later
        // comparisons ignore case.
        if (parts[0] is not "mods" and not "config" and not "defaultconfigs" and not "kubejs" and not "scripts" and not "resourcepacks" and not "shaderpacks")
            throw new InvalidDataException("Unsupported pack path: " + path);
        foreach (var part in parts)
        {
            // The stem is the text before the first dot, so "nul.txt" gives NUL and "com1.tar.gz"
            // gives COM1, and both are rejected.
            var stem = part.Split('.')[0].ToUpperInvariant();
            if (stem is "CON" or "PRN" or "AUX" or "NUL" || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3])))
                throw new InvalidDataException("Reserved file name in pack.");
        }
        // The input is returned unchanged, so callers can validate and split in one expression.
        return path;
    }

    public static string SafeTarget(string root, string relative)
    {
        // Every ancestor of the resolved root up to the drive root is checked first; then each
        // appended segment is checked in turn, so a link anywhere on the path, including the final
        // file, throws.
        var destination = Path.GetFullPath(root);
        for (var parent = new DirectoryInfo(destination); parent != null; parent = parent.Parent)
            RejectLink(parent.FullName);
        foreach (var part in ValidatePath(relative).Split('/'))
        {
            destination = Path.Combine(destination, part);
            RejectLink(destination);
        }
        return destination;
    }

    private static void RejectLink(string path)
    {
        // Files and directories must both be checked.
        if (new FileInfo(path).LinkTarget is not null || new DirectoryInfo(path).LinkTarget is not null)
            throw new InvalidDataException("Pack paths cannot follow symbolic links.");
    }

    public static async Task<string> HashAsync(string file, CancellationToken token)
    {
        await using var stream = File.OpenRead(file);
        // Hashes are lowercase hex, and ApplyAsync compares them with ordinal equality, so
        // manifest hashes only match when written in lowercase.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).ToLowerInvariant();
    }

    public static async Task CopyLimitedAsync(Stream input, Stream output, long limit, CancellationToken token, Action<long>? progress = null)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        // The limit is checked before writing, so no more than limit bytes reach output. With
        // limit 100 and reads of 80 then 40, the total reaches 120 and it throws with only 80
        // bytes written. Progress receives the running total.
        while ((read = await input.ReadAsync(buffer, token)) != 0)
        {
            total += read;
            if (total > limit) throw new InvalidDataException("Pack file exceeds size limit.");
            await output.WriteAsync(buffer.AsMemory(0, read), token);
            progress?.Invoke(total);
        }
    }

    public static async Task ApplyAsync(
        string root,
        PackManifest manifest,
        bool server,
        Func<PackFile, string, CancellationToken, Task> download,
        IProgress<string> progress,
        CancellationToken token,
        Action<PackFile>? fileProcessed = null,
        bool pruneUnmanagedModJars = false)
    {
        var files = manifest.Files.Where(f => f.Enabled && (server ? f.Server : f.Client)).ToArray();
        // Caps at 10,000 files and 8 GiB of declared size, counting only the files selected for
        // this side.
        if (files.Length > 10000 || files.Sum(f => f.Size) > 8L * 1024 * 1024 * 1024)
            throw new InvalidDataException("Pack is too large.");
        // Case-insensitive, so "mods/A.jar" and "mods/a.jar" count as duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            if (!paths.Add(ValidatePath(file.Path)) || file.Size < 0 || file.Size > MaxFileSize || file.Sha256.Length != 64 || file.Sha256.Any(c => !Uri.IsHexDigit(c)))
                throw new InvalidDataException("Invalid or duplicate pack file.");
            // SeedOnce files are left alone once present and are never deleted, because deletions
            // only cover Managed entries, so a mod JAR under that policy could never be updated.
            if (file.Policy == PackFilePolicy.SeedOnce && IsModJar(file.Path))
                throw new InvalidDataException("Mods must be managed: " + file.Path);
            // All checks complete before anything is written apart from creating the root.
            SafeTarget(root, file.Path);
        }
        Directory.CreateDirectory(root);
        var stateFile = Path.Combine(root, ".melbedor-pack.json");
        RejectLink(stateFile);
        // A state file that deserializes to null is treated as empty.
        var previous = File.Exists(stateFile)
            ? JsonSerializer.Deserialize<PackFile[]>(await File.ReadAllTextAsync(stateFile, token)) ?? []
            : [];
        // Recorded paths are validated again because some of them may be deleted below.
        foreach (var old in previous) SafeTarget(root, old.Path);
        // The scan runs against the files selected in this manifest, before any staging folder
        // exists under root.
        var unmanagedModJars = pruneUnmanagedModJars ? FindUnmanagedModJars(root, paths) : [];
        CleanupTransientArtifacts(root);
        var stage = Path.Combine(root, ".pack-stage-" + Guid.NewGuid().ToString("N"));
        string? backup = null;
        Directory.CreateDirectory(stage);
        try
        {
            var changes = new List<PackFile>();
            foreach (var file in files)
            {
                var target = SafeTarget(root, file.Path);
                if (file.Policy == PackFilePolicy.SeedOnce && File.Exists(target))
                {
                    fileProcessed?.Invoke(file);
                    continue;
                }
                // A target whose content already matches is skipped without downloading.
                if (File.Exists(target) && await HashAsync(target, token) == file.Sha256)
                {
                    fileProcessed?.Invoke(file);
                    continue;
                }
                // A file no earlier pack installed is operator-owned; it is only
                // replaced when unmanaged mod JARs are being pruned.
                if (File.Exists(target) && !previous.Any(old => old.Path == file.Path) &&
                    (!pruneUnmanagedModJars || !IsModJar(file.Path)))
                    throw new InvalidDataException("Unmanaged file conflicts with pack: " + file.Path + ". Delete it and retry.");
                progress?.Report("Downloading " + file.Path);
                // Staging by hash means two paths with identical content share one download, and
                // an already staged file is reused.
                var temp = Path.Combine(stage, file.Sha256);
                if (!File.Exists(temp)) await download(file, temp, token);
                // Size and hash are checked on every staged file, whether it was just downloaded
                // or reused.
                if (new FileInfo(temp).Length != file.Size || await HashAsync(temp, token) != file.Sha256) throw new InvalidDataException("Checksum mismatch: " + file.Path);
                changes.Add(file);
                fileProcessed?.Invoke(file);
            }
            // This is the last cancellation point; the commit below ignores the token, for example
            // when writing the state.
            token.ThrowIfCancellationRequested();
            backup = Path.Combine(root, ".pack-backup-" + Guid.NewGuid().ToString("N"));
            var journal = new List<(string Target, string? Backup)>();
            // Managed files dropped from the pack and pruned unmanaged mod JARs
            // are deleted.
            var deletions = previous.Where(old => old.Policy == PackFilePolicy.Managed && !paths.Contains(old.Path))
                .Select(old => old.Path)
                .Concat(unmanagedModJars)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Each target about to be deleted or overwritten is journaled. A target that does not
            // exist yet gets a null backup, so rollback deletes whatever the copy created there.
            foreach (var relative in deletions.Concat(changes.Select(file => file.Path)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var target = SafeTarget(root, relative);
                if (!File.Exists(target))
                {
                    journal.Add((target, null));
                    continue;
                }
                // Backups keep the relative layout under a per-run folder.
                var copy = Path.Combine(backup, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(target, copy, true);
                journal.Add((target, copy));
            }
            try
            {
                foreach (var relative in deletions) File.Delete(SafeTarget(root, relative));
                foreach (var file in changes)
                {
                    var target = SafeTarget(root, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(Path.Combine(stage, file.Sha256), target, true);
                }
                var tempState = Path.Combine(stage, "state.json");
                // The state is written to the stage and moved over the old file only after every
                // delete and copy has succeeded, so a failure leaves the previous state in place.
                await File.WriteAllTextAsync(tempState, JsonSerializer.Serialize(files), CancellationToken.None);
                File.Move(tempState, stateFile, true);
            }
            catch
            {
                // Replayed in reverse. Backed-up targets are copied back, and targets that had no
                // backup are deleted.
                foreach (var item in journal.AsEnumerable().Reverse())
                {
                    if (item.Backup is null) File.Delete(item.Target);
                    else File.Copy(item.Backup, item.Target, true);
                }
                throw;
            }
        }
        finally
        {
            // Runs on success and failure alike, so staged downloads and backups never outlive the
            // call. CleanupTransientArtifacts covers runs that stopped before reaching this point.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            if (backup is not null && Directory.Exists(backup)) Directory.Delete(backup, true);
        }
    }

    public static IReadOnlyList<string> FindUnmanagedModJars(string root, IEnumerable<string> managedPaths)
    {
        // The path intentionally ends at .scan; SafeTarget validates the mods
        // directory before enumeration and its parent is the mods folder.
        var folder = Path.GetDirectoryName(SafeTarget(root, "mods/.scan"))!;
        if (!Directory.Exists(folder)) return [];
        var managed = managedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var discovered = new List<string>();
        var pending = new Stack<string>();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            foreach (var child in Directory.EnumerateDirectories(directory))
            {
                // Never descend through symbolic links.
                if (new DirectoryInfo(child).LinkTarget is not null)
                    throw new InvalidDataException("Pack paths cannot follow symbolic links.");
                pending.Push(child);
            }
            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
            {
                // Converted to forward-slash form, because managed paths and IsModJar use that
                // form.
                var relative = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
                if (IsModJar(relative) && !managed.Contains(relative))
                {
                    // A found JAR with an unsupported name or a link in its path throws instead of
                    // being skipped.
                    SafeTarget(root, relative);
                    discovered.Add(relative);
                }
            }
        }
        return discovered;
    }

    /// <summary>
    /// The prefix and suffix checks ignore case and expect forward slashes.
    /// </summary>
    private static bool IsModJar(string path) =>
        path.StartsWith("mods/", StringComparison.OrdinalIgnoreCase) && path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase);

    public static void CleanupTransientArtifacts(string root)
    {
        // Remove only directories left by an interrupted pack transaction;
        // never touch user or baseline data.
        if (!Directory.Exists(root)) return;
        // The wildcard narrows the candidates, and the ordinal prefix checks keep only stage and
        // backup folders.
        foreach (var directory in Directory.EnumerateDirectories(root, ".pack-*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(directory);
            if (name.StartsWith(".pack-stage-", StringComparison.Ordinal) || name.StartsWith(".pack-backup-", StringComparison.Ordinal))
            {
                if (new DirectoryInfo(directory).LinkTarget is not null)
                    throw new InvalidDataException("Pack transaction directory cannot be a symbolic link.");
                Directory.Delete(directory, true);
            }
        }
    }
}
