// The shared library's example: applies a pack manifest to an instance folder with PackSync.
// Usage: PackSyncExample <manifest.json> <folder with the pack's files> <instance folder> [--server] [--prune-mods]
using System.Text.Json;
using MelbeDor.Shared.Contracts.Instances;
using MelbeDor.Shared.Packs;

try
{
    var manifest = JsonSerializer.Deserialize<PackManifest>(File.ReadAllText(args[0]))
        ?? throw new InvalidDataException("The manifest is empty.");
    await PackSync.ApplyAsync(args[2], manifest, args.Contains("--server"),
        async (file, staging, token) =>
        {
            await using var input = File.OpenRead(Path.Combine(args[1], file.Path));
            await using var output = File.Create(staging);
            await PackSync.CopyLimitedAsync(input, output, file.Size, token);
        },
        new ConsoleProgress(), CancellationToken.None, file => Console.WriteLine("Ready: " + file.Path),
        args.Contains("--prune-mods"));
    return 0;
}
catch (Exception exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}

sealed class ConsoleProgress : IProgress<string>
{
    public void Report(string value) => Console.WriteLine(value);
}
