/*
 * Immutable record holding one launcher release's version, runtime, size and SHA-256 text,
 * compared by value.
 */
namespace MelbeDor.Shared.Updates;

public sealed record LauncherRelease(string Version, string Runtime, long Size, string Sha256);
