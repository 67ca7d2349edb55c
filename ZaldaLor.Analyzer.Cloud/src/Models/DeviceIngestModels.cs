/*
 * Defines the JSON request and response shapes for sending one parsed analyzer result to the
 * cloud. DeviceIngestRequest.From copies an AnalyzerResult field by field and turns each
 * observation into a DeviceIngestObservation. The JsonPropertyName attributes fix the snake_case
 * names on the wire. DeviceIngestResponse reads back the id and status the server returns.
 */
using System.Text.Json.Serialization;
using ZaldaLor.Analyzer.Core.Models;

namespace ZaldaLor.Analyzer.Cloud.Models;

/// <summary>
/// Request body for one analyzer result; the local profile id stays on the Bridge.
/// </summary>
public sealed record DeviceIngestRequest(
    [property: JsonPropertyName("message_id")] string MessageId,
    [property: JsonPropertyName("message_hash")] string MessageHash,
    [property: JsonPropertyName("analyzer_model")] string AnalyzerModel,
    [property: JsonPropertyName("sample_number")] string SampleNumber,
    [property: JsonPropertyName("executed_at")] DateTimeOffset? ExecutedAt,
    [property: JsonPropertyName("observations")] IReadOnlyList<DeviceIngestObservation> Observations,
    [property: JsonPropertyName("patient_name")] string PatientName,
    [property: JsonPropertyName("machine_binding_id")] Guid? MachineBindingId,
    [property: JsonPropertyName("driver_version")] string DriverVersion,
    [property: JsonPropertyName("bridge_received_at")] DateTimeOffset? BridgeReceivedAt,
    [property: JsonPropertyName("is_controlled_test")] bool IsControlledTest)
{
    /// <summary>
    /// From copies the result one to one, and ToArray builds the observation array at once, so the
    /// request keeps its own array of new records. Nullable fields such as ExecutedAt,
    /// MachineBindingId and BridgeReceivedAt pass through unchanged. A result that has no binding
    /// id is therefore sent with a null binding, so the example sets the id on the result first
    /// with a with-expression.
    /// </summary>
    public static DeviceIngestRequest From(AnalyzerResult result) =>
        new(
            result.MessageId,
            result.MessageHash,
            result.AnalyzerModel,
            result.SampleNumber,
            result.ExecutedAt,
            result.Observations
                .Select(observation => new DeviceIngestObservation(
                    observation.Code,
                    observation.Value,
                    observation.Unit,
                    observation.Flag,
                    observation.SourceIdentifier,
                    observation.SourceText,
                    observation.SourceCodingSystem))
                .ToArray(),
            result.PatientName,
            result.MachineBindingId,
            result.DriverVersion,
            result.BridgeReceivedAt,
            result.IsControlledTest);
}

/// <summary>
/// The three source fields keep what the analyzer sent next to the mapped Code. In the tests, an
/// OBX code of 770-8^NEU#^LN gives SourceIdentifier 770-8, SourceText NEU# and SourceCodingSystem
/// LN, with Code GRAN_ABS.
/// </summary>
public sealed record DeviceIngestObservation(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("unit")] string Unit,
    [property: JsonPropertyName("flag")] string Flag,
    [property: JsonPropertyName("source_identifier")] string? SourceIdentifier,
    [property: JsonPropertyName("source_text")] string? SourceText,
    [property: JsonPropertyName("source_coding_system")] string? SourceCodingSystem);

/// <summary>
/// The server in stubs/ZaldaLorCloud gives "accepted" and a new id for an unseen message hash. For
/// a hash it has already seen, it gives "duplicate" and the earlier id.
/// </summary>
public sealed record DeviceIngestResponse(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("status")] string Status);
