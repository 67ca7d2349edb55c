using System.Text.Json.Serialization;

namespace ZaldaLor.Analyzer.Cloud.Models;

/// <summary>
/// Request body that creates or replaces a workstation profile.
/// </summary>
public sealed record WorkstationProfileUpsert(
    [property: JsonPropertyName("workstation_name")] string WorkstationName,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("architecture")] string Architecture,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("update_channel")] string UpdateChannel,
    [property: JsonPropertyName("diagnostics_level")] string DiagnosticsLevel);

/// <summary>
/// Workstation profile as stored by the service.
/// </summary>
public sealed record WorkstationProfile(
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("workstation_name")] string WorkstationName,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("architecture")] string Architecture,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("update_channel")] string UpdateChannel,
    [property: JsonPropertyName("diagnostics_level")] string DiagnosticsLevel,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("updated_at")] DateTimeOffset UpdatedAt);
