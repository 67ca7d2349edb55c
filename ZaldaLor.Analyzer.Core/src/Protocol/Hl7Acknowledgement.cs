/*
 * Builds the HL7 acknowledgement text for an inbound message. Accept (AA), error (AE) and reject
 * (AR) share one builder, which echoes the inbound control ID in MSA and swaps the envelope's
 * sending and receiving fields in MSH. Every envelope value copied into the message is sanitized
 * first.
 */
using ZaldaLor.Analyzer.Core.Models;
using System.Globalization;

namespace ZaldaLor.Analyzer.Core.Protocol;

public static class Hl7Acknowledgement
{
    public static string BuildAccept(Hl7MessageEnvelope envelope) => Build(envelope, "AA", safeErrorText: null);

    public static string BuildError(Hl7MessageEnvelope envelope, string safeErrorText) => Build(envelope, "AE", safeErrorText);

    public static string BuildReject(Hl7MessageEnvelope envelope, string safeErrorText) => Build(envelope, "AR", safeErrorText);

    private static string Build(Hl7MessageEnvelope envelope, string acknowledgementCode, string? safeErrorText)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        if (string.IsNullOrWhiteSpace(envelope.MessageControlId))
        {
            throw new ArgumentException("An inbound HL7 message control ID is required.", nameof(envelope));
        }

        const char segmentSeparator = '\r';
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // A new control ID for the acknowledgement itself: OL, then the UTC time to the second,
        // then a random four-digit suffix.
        var controlId = $"OL{DateTimeOffset.UtcNow:yyMMddHHmmss}{Random.Shared.Next(1000, 9999)}";
        // Any processing ID that does not start with Q, in either case, is answered in production
        // mode P.
        var processingMode = envelope.ProcessingId.StartsWith("Q", StringComparison.OrdinalIgnoreCase) ? "Q" : "P";
        // MSA-3 carries the error text only when some is given, so an accept has just two fields
        // after MSA.
        var msa = string.IsNullOrWhiteSpace(safeErrorText)
            ? $"MSA|{acknowledgementCode}|{envelope.MessageControlId}"
            : $"MSA|{acknowledgementCode}|{envelope.MessageControlId}|{Sanitize(safeErrorText)}";

        // The trailing empty entry makes the output end with a carriage return after the MSA
        // segment.
        return string.Join(segmentSeparator, [
            $"MSH|^~\\&|{Sanitize(envelope.ReceivingApplication)}|{Sanitize(envelope.ReceivingFacility)}|{Sanitize(envelope.SendingApplication)}|{Sanitize(envelope.SendingFacility)}|{timestamp}||ACK^R01|{controlId}|{processingMode}|2.3.1||||||UNICODE",
            msa,
            string.Empty
        ]);
    }

    /// <summary>
    /// Removes control characters and the five HL7 delimiter characters, substitutes UNKNOWN for a
    /// blank result and cuts it to 64 characters; for example A|B^C becomes ABC.
    /// </summary>
    private static string Sanitize(string value)
    {
        var cleaned = new string(value
            .Where(character => !char.IsControl(character) && character is not '|' and not '^' and not '~' and not '\\' and not '&')
            .ToArray());

        return string.IsNullOrWhiteSpace(cleaned) ? "UNKNOWN" : cleaned[..Math.Min(cleaned.Length, 64)];
    }
}
