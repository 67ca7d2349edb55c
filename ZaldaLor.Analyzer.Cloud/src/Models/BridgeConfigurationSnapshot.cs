namespace ZaldaLor.Analyzer.Cloud.Models;

using System.Text.Json.Serialization;

/// <summary>Configuration snapshot the cloud sends to a Bridge. Field names match
/// the API (snake_case); only the 6 consumed fields are mapped. Any other fields
/// are ignored by the default JsonSerializer behavior.</summary>
public sealed record BridgeConfigurationSnapshot(
    [property: JsonPropertyName("bridge_enrollment_id")] Guid EnrollmentId,
    [property: JsonPropertyName("branch_id")] Guid BranchId,
    [property: JsonPropertyName("branch_name")] string BranchName,
    [property: JsonPropertyName("operating_mode")] string OperatingMode,
    [property: JsonPropertyName("configuration_revision")] long ConfigurationRevision,
    [property: JsonPropertyName("machines")] IReadOnlyList<MachineBindingSnapshot> Machines);
