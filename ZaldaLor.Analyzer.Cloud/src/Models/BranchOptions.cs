/*
 * Records for branches and branch machines, mapped to snake_case JSON fields; each overrides
 * ToString to produce a display label.
 */
using System.Text.Json.Serialization;

namespace ZaldaLor.Analyzer.Cloud.Models;

/// <summary>
/// Branch entry.
/// </summary>
public sealed record BranchOption(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("is_primary")] bool IsPrimary,
    [property: JsonPropertyName("is_active")] bool IsActive)
{
    /// <summary>
    /// A primary branch named "Main" shows as "Main (Primary)"; any other branch shows its bare
    /// name, even when inactive.
    /// </summary>
    public override string ToString() => IsPrimary ? $"{Name} (Primary)" : Name;
}

/// <summary>
/// Machine entry of a branch.
/// </summary>
public sealed record BranchMachineOption(
    [property: JsonPropertyName("branch_machine_id")] Guid Id,
    [property: JsonPropertyName("branch_id")] Guid BranchId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("manufacturer")] string Manufacturer,
    [property: JsonPropertyName("model_name")] string ModelName,
    [property: JsonPropertyName("serial_number")] string SerialNumber,
    [property: JsonPropertyName("available")] bool Available)
{
    /// <summary>
    /// The label leaves out serial number and availability, so it may not tell apart two machines
    /// of the same make and model.
    /// </summary>
    public override string ToString() => $"{DisplayName} — {Manufacturer} {ModelName}";
}
