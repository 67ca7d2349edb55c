/*
 * Records that map bridge enrollment JSON with snake_case keys; the update record carries only an
 * operating mode.
 */
using System;
using System.Text.Json.Serialization;

namespace ZaldaLor.Analyzer.Cloud.Models;

public sealed record BridgeEnrollmentUpdate(
    [property: JsonPropertyName("operating_mode")] string OperatingMode);

/// <summary>
/// Returns the mode together with the enrollment's id, its branch and a status string.
/// </summary>
public sealed record BridgeEnrollmentStateResponse(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("branch_id")] Guid BranchId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("operating_mode")] string OperatingMode);
