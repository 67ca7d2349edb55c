/*
 * Request body for creating a bridge enrollment: the workstation, the branch, and the bridge's app
 * version, platform and architecture, sent under snake_case JSON keys.
 */
using System.Text.Json.Serialization;
using ZaldaLor.Analyzer.Core.Models;

namespace ZaldaLor.Analyzer.Cloud.Models;

public sealed record BridgeEnrollmentCreate(
    [property: JsonPropertyName("workstation_id")] Guid WorkstationId,
    [property: JsonPropertyName("branch_id")] Guid BranchId,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("architecture")] string Architecture);
