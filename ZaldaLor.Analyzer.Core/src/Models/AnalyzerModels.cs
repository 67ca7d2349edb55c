/*
 * Positional records carry a parsed analyzer result with its observations, the message envelope
 * fields parsed alongside it, and an outbox entry that wraps a result with an attempt count and
 * next-attempt time.
 */
namespace ZaldaLor.Analyzer.Core.Models;

/// <summary>
/// Trailing parameters have defaults, so callers may omit the binding ids, driver version and
/// receive time.
/// </summary>
public sealed record AnalyzerResult(
    string MessageId,
    string MessageHash,
    string AnalyzerModel,
    string SampleNumber,
    DateTimeOffset? ExecutedAt,
    IReadOnlyList<AnalyzerObservation> Observations,
    string PatientName,
    Guid? MachineBindingId = null,
    Guid? LocalMachineProfileId = null,
    string DriverVersion = "1.0.0",
    DateTimeOffset? BridgeReceivedAt = null,
    bool IsControlledTest = false);

public sealed record AnalyzerParseResult(
    AnalyzerResult Result,
    string PatientName,
    Hl7MessageEnvelope Envelope);

public sealed record Hl7MessageEnvelope(
    string MessageControlId,
    string ProcessingId,
    string SendingApplication,
    string SendingFacility,
    string ReceivingApplication,
    string ReceivingFacility);

/// <summary>
/// DeliveryState is a plain string defaulting to "pending"; IsControlledTest is kept apart from
/// Result's own flag.
/// </summary>
public sealed record BridgeOutboxItem(
    long Id,
    AnalyzerResult Result,
    int AttemptCount,
    DateTimeOffset NextAttemptAt,
    DateTimeOffset CreatedAt,
    string DeliveryState = "pending",
    bool IsControlledTest = false);
