/*
 * Immutable record pairing a payload string with its signature string; both are plain text,
 * compared by value.
 */
namespace MelbeDor.Shared.Updates;

public sealed record SignedLauncherRelease(string Payload, string Signature);
