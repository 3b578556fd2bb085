using System.Text.Json.Serialization;

namespace MelbeDor.Shared.Contracts.Instances;

/// <summary>
/// Managed files follow the pack and are replaced or deleted with it; SeedOnce files are written
/// only when absent and then belong to the operator.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<PackFilePolicy>))]
public enum PackFilePolicy
{
    Managed,
    SeedOnce
}
