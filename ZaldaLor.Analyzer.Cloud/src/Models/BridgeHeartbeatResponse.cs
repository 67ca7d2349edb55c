namespace ZaldaLor.Analyzer.Cloud.Models;

using System.Text.Json.Serialization;

/// <summary>Response envelope from heartbeat.</summary>
public sealed record BridgeHeartbeatResponse(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("server_time")] DateTimeOffset ServerTime,
    [property: JsonPropertyName("heartbeat_interval_seconds")] int HeartbeatIntervalSeconds);
