/*
 * Immutable records for Bridge runtime data: a summary of pending queue items with per-machine
 * counts, one queued controlled-test entry with its attempt count, and a leveled event log entry.
 */
namespace ZaldaLor.Analyzer.Core.Models;

public sealed record BridgeQueueSummary(
    int PendingCount,
    DateTimeOffset? OldestPendingAt,
    IReadOnlyDictionary<Guid, int> PendingByMachine);

public sealed record ControlledTestQueueItem(
    long Id,
    Guid LocalMachineProfileId,
    DateTimeOffset CreatedAt,
    int AttemptCount);

public sealed record BridgeEvent(
    DateTimeOffset Timestamp,
    BridgeEventLevel Level,
    string Component,
    string EventCode,
    string Message);
