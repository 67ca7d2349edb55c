/*
 * Immutable point-in-time record of the service process, its heartbeat and nested bridge health.
 */
namespace ZaldaLor.Analyzer.Core.Models;

public sealed record ServiceSnapshot(
    string State,
    int ProcessId,
    DateTimeOffset StartedAt,
    DateTimeOffset LastHeartbeatAt,
    string Version,
    BridgeServiceHealth BridgeHealth);
