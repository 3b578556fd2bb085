namespace MelbeDor.Shared.Contracts.Instances;

/// <summary>
/// The files of one pack revision; PackSync applies only those enabled for its side.
/// </summary>
public sealed record PackManifest(IReadOnlyList<PackFile> Files);
