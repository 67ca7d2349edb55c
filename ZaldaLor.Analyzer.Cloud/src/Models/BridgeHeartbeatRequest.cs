namespace ZaldaLor.Analyzer.Cloud.Models;

using System.Text.Json.Serialization;

/// <summary>The heartbeat request body.</summary>
public sealed record BridgeHeartbeatRequest(
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("architecture")] string Architecture,
    [property: JsonPropertyName("pending_count")] int PendingCount,
    [property: JsonPropertyName("oldest_pending_age_seconds")] int? OldestPendingAgeSeconds,
    [property: JsonPropertyName("last_error_code")] string? LastErrorCode,
    [property: JsonPropertyName("machines")] IReadOnlyList<MachineHeartbeat> Machines);
