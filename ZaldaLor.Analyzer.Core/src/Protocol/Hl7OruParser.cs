/*
 * Turns a frame payload into an AnalyzerParseResult. The envelope comes from
 * Hl7MessageEnvelopeParser, and then the same bytes are split into carriage-return segments to
 * read the MSH message type, the first OBR, every OBX and the first PID. Each OBX with a value and
 * some identifier becomes an observation, whose code is mapped through a case-insensitive alias
 * table or else cleaned into a canonical form. The raw frame is hashed with SHA-256 before the
 * caller's array is zeroed, and the zeroing happens whether parsing succeeds or throws.
 */
using ZaldaLor.Analyzer.Core.Models;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ZaldaLor.Analyzer.Core.Protocol;

/// <summary>
/// Parses Mindray automatic-upload ORU^R01 results into bounded, manufacturer-neutral
/// result rows.
/// </summary>
public sealed class Hl7OruParser
{
    /// <summary>
    /// Keys are matched, ignoring case, against the OBX-3 text and then the identifier. Several
    /// spellings and numeric codes map to one canonical code; for example, LYMPH# and LYM# both
    /// give LYM_ABS.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> MindrayBc20SAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["WBC"] = "WBC", ["6690-2"] = "WBC",
            ["LYM#"] = "LYM_ABS", ["LYMPH#"] = "LYM_ABS", ["LYM ABS"] = "LYM_ABS", ["LYM_ABS"] = "LYM_ABS", ["731-0"] = "LYM_ABS",
            ["MID#"] = "MID_ABS", ["MXD#"] = "MID_ABS", ["MID ABS"] = "MID_ABS", ["MID_ABS"] = "MID_ABS",
            ["GRAN#"] = "GRAN_ABS", ["GRA#"] = "GRAN_ABS", ["GRAN ABS"] = "GRAN_ABS", ["GRAN_ABS"] = "GRAN_ABS", ["NEUT#"] = "GRAN_ABS", ["NEU#"] = "GRAN_ABS", ["751-8"] = "GRAN_ABS",
            ["LYM%"] = "LYM_PCT", ["LYMPH%"] = "LYM_PCT", ["LYM PCT"] = "LYM_PCT", ["LYM_PCT"] = "LYM_PCT", ["736-9"] = "LYM_PCT",
            ["MID%"] = "MID_PCT", ["MXD%"] = "MID_PCT", ["MID PCT"] = "MID_PCT", ["MID_PCT"] = "MID_PCT",
            ["GRAN%"] = "GRAN_PCT", ["GRA%"] = "GRAN_PCT", ["GRAN PCT"] = "GRAN_PCT", ["GRAN_PCT"] = "GRAN_PCT", ["NEUT%"] = "GRAN_PCT", ["NEU%"] = "GRAN_PCT", ["770-8"] = "GRAN_PCT",
            ["RBC"] = "RBC", ["789-8"] = "RBC",
            ["HB"] = "HGB", ["HGB"] = "HGB", ["718-7"] = "HGB",
            ["HCT"] = "HCT", ["4544-3"] = "HCT",
            ["MCV"] = "MCV", ["787-2"] = "MCV",
            ["MCH"] = "MCH", ["785-6"] = "MCH",
            ["MCHC"] = "MCHC", ["786-4"] = "MCHC",
            ["RDW-CV"] = "RDW_CV", ["RDW CV"] = "RDW_CV", ["RDW_CV"] = "RDW_CV", ["788-0"] = "RDW_CV",
            ["RDW-SD"] = "RDW_SD", ["RDW SD"] = "RDW_SD", ["RDW_SD"] = "RDW_SD",
            ["PLT"] = "PLT", ["777-3"] = "PLT",
            ["MPV"] = "MPV", ["32623-1"] = "MPV",
            ["PDW"] = "PDW",
            ["PCT"] = "PCT",
            ["P-LCR"] = "P_LCR", ["P LCR"] = "P_LCR", ["P_LCR"] = "P_LCR",
        };

    /// <summary>
    /// The supplied frame is zeroized once parsing completes.
    /// </summary>
    public AnalyzerParseResult Parse(byte[] frame, string analyzerModel)
    {
        ArgumentNullException.ThrowIfNull(frame);
        try
        {
            // Runs first, so a frame without a control ID is rejected before any other check.
            var envelope = Hl7MessageEnvelopeParser.Parse(frame);
            // Segments are trimmed here, unlike in the envelope parser, so whitespace around a
            // segment does not break the prefix matches below.
            var segments = Encoding.UTF8.GetString(frame)
                .Split('\r', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var msh = FindSegment(segments, "MSH") ?? throw new InvalidDataException("The HL7 message does not include MSH.");
            var mshFields = SplitFields(msh);
            // fields[8] is MSH-9. Only types that begin with ORU^R01 pass, so ORU^R01^ORU_R01 is
            // also accepted.
            var messageType = GetField(mshFields, 8);
            if (string.IsNullOrWhiteSpace(messageType) || !messageType.StartsWith("ORU^R01", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The analyzer message is not an HL7 ORU^R01 result.");
            }

            var obr = FindSegment(segments, "OBR") ?? throw new InvalidDataException("The HL7 result does not include OBR.");
            var orderFields = SplitFields(obr);
            // OBR-3 is preferred over OBR-2, and only its first component is kept: S42^LAB gives
            // S42. If both fields are blank, the result is an empty string, which the check below
            // rejects.
            var sampleId = FirstComponent(FirstNonEmpty(GetField(orderFields, 3), GetField(orderFields, 2)));
            if (string.IsNullOrWhiteSpace(sampleId))
            {
                throw new InvalidDataException("The HL7 result does not include a sample ID.");
            }

            // OBX segments with no value, or with neither an identifier nor text, come back null
            // and are dropped. The message fails only when no observations remain.
            var observations = segments
                .Where(segment => segment.StartsWith("OBX|", StringComparison.Ordinal))
                .Select(ParseObservation)
                .Where(observation => observation is not null)
                .Cast<AnalyzerObservation>()
                .ToArray();
            if (observations.Length == 0)
            {
                throw new InvalidDataException("The HL7 result does not include observations.");
            }

            var pid = FindSegment(segments, "PID");
            // PID-5 is the patient name.
            var patientName = pid is null ? null : EmptyToNull(GetField(SplitFields(pid), 5));
            // Uses OBR-7, or OBR-22 when OBR-7 is blank. A missing or unparseable time leaves the
            // value null instead of failing the message.
            var obrTime = ParseHl7DateTime(FirstNonEmpty(GetField(orderFields, 7), GetField(orderFields, 22)));
            // Hashes the raw bytes inside the try block, before the finally block zeroes them; the
            // result is 64 lowercase hex characters.
            var payloadHash = Convert.ToHexString(SHA256.HashData(frame)).ToLowerInvariant();
            var result = new AnalyzerResult(
                envelope.MessageControlId,
                payloadHash,
                analyzerModel,
                sampleId.Trim(),
                obrTime,
                observations,
                patientName);
            return new AnalyzerParseResult(result, patientName, envelope);
        }
        finally
        {
            // Runs on success and on every exception, so the caller's array ends up all zero
            // either way.
            CryptographicOperations.ZeroMemory(frame);
        }
    }

    /// <summary>
    /// Reads OBX-3 as identifier^text^coding system, OBX-5 as the raw value, the first component of
    /// OBX-6 as the unit and OBX-8 trimmed. Returns null when the value is blank or when both the
    /// identifier and the text are blank.
    /// </summary>
    private static AnalyzerObservation? ParseObservation(string segment)
    {
        var fields = SplitFields(segment);
        var identifier = ParseComponents(GetField(fields, 3));
        var rawValue = EmptyToNull(GetField(fields, 5));
        if (rawValue is null || (identifier.Identifier is null && identifier.Text is null))
        {
            return null;
        }

        return new AnalyzerObservation(
            ResolveCanonicalCode(identifier),
            rawValue,
            NormalizeUnit(FirstComponent(GetField(fields, 6))),
            EmptyToNull(GetField(fields, 8)),
            identifier.Identifier,
            identifier.Text,
            identifier.CodingSystem);
    }

    private static ObservationIdentifier ParseComponents(string value)
    {
        // A null field is treated as empty, which gives one empty component, so all three parts
        // come back null.
        var components = (value ?? string.Empty).Split('^');
        return new ObservationIdentifier(
            EmptyToNull(components.ElementAtOrDefault(0)),
            EmptyToNull(components.ElementAtOrDefault(1)),
            EmptyToNull(components.ElementAtOrDefault(2)));
    }

    /// <summary>
    /// Looks up the text component in the alias table before the identifier. If neither matches, it
    /// uppercases the text or the identifier, turns spaces and slashes into underscores and drops
    /// every character outside A-Z, 0-9, _, ., % and -. For example, Abs Eos/uL becomes ABS_EOS_UL
    /// and EOS# becomes EOS; if no characters are left, the code is invalid.
    /// </summary>
    private static string ResolveCanonicalCode(ObservationIdentifier source)
    {
        foreach (var candidate in new[] { source.Text, source.Identifier })
        {
            if (candidate is not null && MindrayBc20SAliases.TryGetValue(candidate, out var canonical))
            {
                return canonical;
            }
        }

        var fallback = (source.Text ?? source.Identifier ?? throw new InvalidDataException("The HL7 observation code is invalid."))
            .Trim()
            .ToUpperInvariant()
            .Replace(' ', '_')
            .Replace('/', '_');
        fallback = Regex.Replace(fallback, @"[^A-Z0-9_.%-]", string.Empty);
        if (!string.IsNullOrWhiteSpace(fallback))
        {
            return fallback;
        }

        throw new InvalidDataException("The HL7 observation code is invalid.");
    }

    private static string NormalizeUnit(string value)
    {
        var unit = EmptyToNull(value);
        if (unit is null)
        {
            return null!;
        }

        // Fold the Greek small letter mu into the micro sign.
        return unit
            .Replace('μ', 'µ')
            .Trim();
    }

    private static string[] SplitFields(string segment) => segment.Split('|');

    /// <summary>
    /// Matching the name plus | keeps OBR from matching a longer segment name. Only the first match
    /// is returned, or null if there is none.
    /// </summary>
    private static string FindSegment(IEnumerable<string> segments, string name) =>
        segments.FirstOrDefault(segment => segment.StartsWith(name + "|", StringComparison.Ordinal))!;

    private static string GetField(IReadOnlyList<string> fields, int index) =>
        fields.Count > index ? fields[index] : null!;

    private static string EmptyToNull(string value) =>
        string.IsNullOrWhiteSpace(value) ? null! : value.Trim();

    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim()!;

    /// <summary>
    /// Null becomes empty, and only the text before the first ^ is kept.
    /// </summary>
    private static string FirstComponent(string value) =>
        (value ?? string.Empty).Split('^', 2)[0];

    /// <summary>
    /// Accepts only the three listed layouts, so a value with fractional seconds or a time zone
    /// offset yields null. Values are read as the host's local time and converted to UTC.
    /// </summary>
    private static DateTimeOffset? ParseHl7DateTime(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string[] formats = ["yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMdd"];
        return DateTimeOffset.TryParseExact(
            value.Trim(),
            formats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var parsed)
            ? parsed.ToUniversalTime()
            : null;
    }

    /// <summary>
    /// The first three components of OBX-3, each null when blank.
    /// </summary>
    private sealed record ObservationIdentifier(string? Identifier, string? Text, string? CodingSystem);
}
