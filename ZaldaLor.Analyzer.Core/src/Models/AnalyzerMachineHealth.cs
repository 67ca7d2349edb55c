namespace ZaldaLor.Analyzer.Core.Models;

/// <summary>Read-only machine health projection.</summary>
public sealed record AnalyzerMachineHealth(
    Guid LocalProfileId,
    Guid? MachineBindingId,
    string DisplayName,
    string EndpointState,
    DateTimeOffset? LastConnectedAt,
    DateTimeOffset? LastResultAt,
    string? LastErrorCode);
