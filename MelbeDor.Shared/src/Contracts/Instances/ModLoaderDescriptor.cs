/*
 * Pairs a mod loader name with its version as an immutable record.
 */
namespace MelbeDor.Shared.Contracts.Instances;

public sealed record ModLoaderDescriptor(string Name, string Version);
