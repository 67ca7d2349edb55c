/*
 * Two nested records map a machine binding JSON object: the outer holds machine, driver and status
 * fields, and its mapping key nests profile, version and update time.
 */
using System;
using System.Text.Json.Serialization;

namespace ZaldaLor.Analyzer.Cloud.Models;

/// <summary>
/// Id reads from the machine_binding_id key rather than id, so renaming the property leaves the
/// JSON name unchanged.
/// </summary>
public sealed record MachineBindingSnapshot(
    [property: JsonPropertyName("machine_binding_id")] Guid Id,
    [property: JsonPropertyName("branch_machine_id")] Guid BranchMachineId,
    [property: JsonPropertyName("branch_id")] Guid BranchId,
    [property: JsonPropertyName("machine_name")] string MachineName,
    [property: JsonPropertyName("manufacturer")] string Manufacturer,
    [property: JsonPropertyName("model_name")] string ModelName,
    [property: JsonPropertyName("driver_id")] string DriverId,
    [property: JsonPropertyName("driver_version")] string DriverVersion,
    [property: JsonPropertyName("protocol")] string Protocol,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("acquisition_enabled")] bool AcquisitionEnabled,
    [property: JsonPropertyName("mapping")] MappingMetadataSnapshot Mapping);

/// <summary>
/// System.Text.Json reads UpdatedAt as a DateTimeOffset only from an ISO 8601 date-time string.
/// </summary>
public sealed record MappingMetadataSnapshot(
    [property: JsonPropertyName("profile_id")] Guid ProfileId,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("updated_at")] DateTimeOffset UpdatedAt);
