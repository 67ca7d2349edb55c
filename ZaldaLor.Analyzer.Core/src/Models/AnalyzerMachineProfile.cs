/*
 * Describes one locally configured analyzer machine: a local id, driver details, its connection
 * settings, optional cloud binding and mapping fields, and flags for passed tests and cloud
 * readiness. FromLegacy wraps a bare connection in a profile with a new id, no binding and all
 * flags false. Validate checks the profile's own fields and then the connection's.
 */
namespace ZaldaLor.Analyzer.Core.Models;

public sealed record AnalyzerMachineProfile(
    Guid LocalProfileId,
    string DisplayName,
    string AnalyzerModel,
    string DriverId,
    string DriverVersion,
    AnalyzerConnectionConfiguration Connection,
    Guid? MachineBindingId,
    Guid? BranchMachineId,
    string? CloudMachineLabel,
    Guid? MappingProfileId,
    int? MappingVersion,
    bool ConnectionTestPassed,
    bool ControlledTestPassed,
    bool CloudControlledTestPassed,
    bool CloudReady)
{
    public static AnalyzerMachineProfile FromLegacy(AnalyzerConnectionConfiguration connection) =>
        new(
            Guid.NewGuid(),
            "Mindray BC-20S",
            connection.AnalyzerModel,
            "mindray_bc20s_hl7",
            "1.0.0",
            connection,
            null,
            null,
            null,
            null,
            null,
            false,
            false,
            false,
            false);

    public void Validate()
    {
        if (LocalProfileId == Guid.Empty || string.IsNullOrWhiteSpace(DisplayName)
            || string.IsNullOrWhiteSpace(DriverId) || string.IsNullOrWhiteSpace(DriverVersion))
        {
            throw new InvalidDataException("The analyzer machine profile is invalid.");
        }

        // The connection is checked first, so its error is thrown before any model mismatch. The
        // model comparison is ordinal and case-sensitive.
        Connection.Validate();
        if (!string.Equals(AnalyzerModel, Connection.AnalyzerModel, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The analyzer model and local connection profile do not match.");
        }
    }
}
