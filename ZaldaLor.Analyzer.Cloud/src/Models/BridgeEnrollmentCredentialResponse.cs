/*
 * One record maps an enrollment JSON object to typed properties, including workstation, branch,
 * mode and a credential string.
 */
using System;
using System.Text.Json.Serialization;

namespace ZaldaLor.Analyzer.Cloud.Models;

/// <summary>
/// Status and OperatingMode stay raw strings, so deserialization does not check their values.
/// </summary>
public sealed record BridgeEnrollmentCredentialResponse(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("workstation_id")] Guid WorkstationId,
    [property: JsonPropertyName("branch_id")] Guid BranchId,
    [property: JsonPropertyName("branch_name")] string BranchName,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("operating_mode")] string OperatingMode,
    [property: JsonPropertyName("credential")] string Credential);
