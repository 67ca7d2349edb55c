using System.Text.Json.Serialization;

namespace ZaldaLor.Analyzer.Cloud.Models;

/// <summary>
/// Request body for creating a machine binding.
/// </summary>
public sealed record MachineBindingCreateRequest(
    [property: JsonPropertyName("bridge_enrollment_id")] Guid BridgeEnrollmentId,
    [property: JsonPropertyName("branch_machine_id")] Guid BranchMachineId,
    [property: JsonPropertyName("driver_id")] string DriverId,
    [property: JsonPropertyName("driver_version")] string DriverVersion);

/// <summary>
/// Machine binding as returned by the service.
/// </summary>
public sealed record MachineBindingResponse(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("bridge_enrollment_id")] Guid BridgeEnrollmentId,
    [property: JsonPropertyName("branch_machine_id")] Guid BranchMachineId,
    [property: JsonPropertyName("branch_id")] Guid BranchId,
    [property: JsonPropertyName("machine_name")] string MachineName,
    [property: JsonPropertyName("manufacturer")] string Manufacturer,
    [property: JsonPropertyName("model_name")] string ModelName,
    [property: JsonPropertyName("driver_id")] string DriverId,
    [property: JsonPropertyName("driver_version")] string DriverVersion,
    [property: JsonPropertyName("protocol")] string Protocol,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("acquisition_enabled")] bool AcquisitionEnabled);
