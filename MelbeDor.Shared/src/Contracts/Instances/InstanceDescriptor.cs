/*
 * Record describing a server instance's endpoint, Minecraft version, mod loader and pack.
 */
namespace MelbeDor.Shared.Contracts.Instances;

/// <summary>
/// Pack details and ServerStatus are optional, defaulting to null.
/// </summary>
public sealed record InstanceDescriptor(
    string Id,
    string DisplayName,
    string Address,
    ushort Port,
    string MinecraftVersion,
    ModLoaderDescriptor ModLoader,
    string PackRevision,
    PackManifest? Pack = null,
    string? PackName = null,
    string? PackVersion = null,
    ServerStatusDescriptor? ServerStatus = null);
