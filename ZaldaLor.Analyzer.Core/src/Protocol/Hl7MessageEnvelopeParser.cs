/*
 * Decodes a frame as UTF-8, finds its first MSH segment and reads the routing fields that an
 * acknowledgement needs. Only the control ID is required; the other fields fall back to fixed
 * defaults when they are missing or blank.
 */
using ZaldaLor.Analyzer.Core.Models;
using System.Text;

namespace ZaldaLor.Analyzer.Core.Protocol;

public static class Hl7MessageEnvelopeParser
{
    public static Hl7MessageEnvelope Parse(ReadOnlySpan<byte> frame)
    {
        var content = Encoding.UTF8.GetString(frame);
        var msh = content
            .Split('\r', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(segment => segment.StartsWith("MSH|", StringComparison.Ordinal))
            ?? throw new InvalidDataException("The HL7 message does not include MSH.");
        // Splitting on | puts the segment name at index 0 and the encoding characters at index 1,
        // so fields[n] holds MSH-(n+1): index 9 is the control ID, 10 the processing ID, and 2 to
        // 5 the applications and facilities.
        var fields = msh.Split('|');

        return new Hl7MessageEnvelope(
            Require(Get(fields, 9), "HL7 message control ID"),
            EmptyToDefault(Get(fields, 10), "P"),
            EmptyToDefault(Get(fields, 2), "MINDRAY"),
            EmptyToDefault(Get(fields, 3), "BC20S"),
            EmptyToDefault(Get(fields, 4), "ZALDALOR_BRIDGE"),
            EmptyToDefault(Get(fields, 5), "ZALDALOR"));
    }

    /// <summary>
    /// Returns null past the end of the array; Require rejects that null and EmptyToDefault
    /// replaces it.
    /// </summary>
    private static string Get(IReadOnlyList<string> fields, int index) =>
        fields.Count > index ? fields[index] : null!;

    private static string Require(string value, string field)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException($"The HL7 message does not include {field}.");
        }

        return value.Trim();
    }

    private static string EmptyToDefault(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
