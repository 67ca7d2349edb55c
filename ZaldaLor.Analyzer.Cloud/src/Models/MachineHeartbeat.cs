namespace ZaldaLor.Analyzer.Cloud.Models;

using System.Text.Json.Serialization;

/// <summary>Per-machine entry within a BridgeHeartbeatRequest.</summary>
public sealed record MachineHeartbeat(
    [property: JsonPropertyName("machine_binding_id")] Guid MachineBindingId,
    [property: JsonPropertyName("connection_state")] string ConnectionState,
    [property: JsonPropertyName("acquisition_enabled")] bool AcquisitionEnabled,
    [property: JsonPropertyName("last_connected_at")] DateTimeOffset? LastConnectedAt,
    [property: JsonPropertyName("last_result_at")] DateTimeOffset? LastResultAt,
    [property: JsonPropertyName("last_error_code")] string? LastErrorCode,
    [property: JsonPropertyName("reported_host")] string? ReportedHost,
    [property: JsonPropertyName("reported_port")] int? ReportedPort,
    [property: JsonPropertyName("config_revision")] long ConfigRevision,
    [property: JsonPropertyName("pending_count")] int PendingCount);
