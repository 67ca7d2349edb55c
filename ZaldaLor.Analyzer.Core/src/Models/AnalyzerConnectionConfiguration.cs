/*
 * Holds the analyzer connection settings as an immutable record and supplies a default for the
 * single supported model. Validate throws InvalidDataException when the model, host, port or
 * protocol fails its check.
 */
namespace ZaldaLor.Analyzer.Core.Models;

public sealed record AnalyzerConnectionConfiguration(
    string AnalyzerModel,
    string Host,
    int Port,
    string Protocol,
    bool AcquisitionEnabled,
    bool ConnectionOnlyDiagnostic)
{
    public const string MindrayBc20S = "mindray_bc20s";
    public const string Hl7Mllp = "hl7_mllp";

    /// <summary>
    /// The default leaves both flags false, so acquisition stays off until a caller sets it.
    /// </summary>
    public static AnalyzerConnectionConfiguration MindrayBc20SDefault() =>
        new(MindrayBc20S, "10.0.0.2", 5100, Hl7Mllp, false, false);

    public void Validate()
    {
        if (!string.Equals(AnalyzerModel, MindrayBc20S, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Only Mindray BC-20S is supported by this Bridge configuration.");
        }

        // A port outside 1 to 65535 fails, such as 0 or 70000. A blank host also fails, as does
        // any protocol other than the MLLP constant, compared case-sensitively.
        if (string.IsNullOrWhiteSpace(Host) || Port is < 1 or > 65535
            || !string.Equals(Protocol, Hl7Mllp, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The analyzer connection configuration is invalid.");
        }
    }
}
