/*
 * Immutable summary of bridge endpoint state, upload queue size and optional per-machine health.
 */
namespace ZaldaLor.Analyzer.Core.Models;

/// <summary>
/// When callers omit them, Machines and BranchId default to null and OperatingMode to "setup".
/// </summary>
public sealed record BridgeServiceHealth(
    string EndpointState,
    DateTimeOffset? LastConnectedAt,
    DateTimeOffset? LastSuccessfulUploadAt,
    int QueueCount,
    string? LastErrorCode,
    IReadOnlyList<AnalyzerMachineHealth>? Machines = null,
    string OperatingMode = "setup",
    Guid? BranchId = null);
