/*
 * Server state with nullable player counts and ping, in milliseconds.
 */
namespace MelbeDor.Shared.Contracts.Instances;

public sealed record ServerStatusDescriptor(
    string State,
    int? OnlinePlayers,
    int? MaxPlayers,
    int? PingMilliseconds);
