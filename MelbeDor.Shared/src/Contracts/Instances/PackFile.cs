namespace MelbeDor.Shared.Contracts.Instances;

/// <summary>
/// Path is relative to the instance folder with '/' separators; Sha256 is the lowercase hex digest.
/// </summary>
public sealed record PackFile(
    string Path,
    long Size,
    string Sha256,
    PackFilePolicy Policy,
    bool Client,
    bool Server,
    bool Enabled);
