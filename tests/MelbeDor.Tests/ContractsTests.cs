/*
 * Checks that an instance descriptor, with nested loader, pack and server status data, survives a
 * JSON round trip unchanged.
 */
using System.Text.Json;
using MelbeDor.Shared.Contracts.Instances;

namespace MelbeDor.Tests;

public class ContractsTests
{
    [Fact]
    public void InstanceDescriptorCarriesItsDataThroughJson()
    {
        var instance = new InstanceDescriptor("survival", "Survival", "play.example.net", 25565, "1.20.1",
            new ModLoaderDescriptor("forge", "47.2.0"), "r7",
            new PackManifest([new PackFile("config/seed.cfg", 4, new string('a', 64), PackFilePolicy.SeedOnce, true, false, true)]),
            ServerStatus: new ServerStatusDescriptor("online", 3, 20, 41));
        var json = JsonSerializer.Serialize(instance);
        // The string enum converter on PackFilePolicy writes the policy by name, not by number.
        Assert.Contains("\"Policy\":\"SeedOnce\"", json);
        Assert.Equal(json, JsonSerializer.Serialize(JsonSerializer.Deserialize<InstanceDescriptor>(json)));
    }
}
