/*
 * Persisted Bridge settings carrying a schema version, cloud enrollment and branch identity, local
 * and cloud operating modes, and analyzer machine profiles. CreateDefault builds a paused,
 * unenrolled configuration, and Validate rejects inconsistent combinations by throwing
 * InvalidDataException.
 */
namespace ZaldaLor.Analyzer.Core.Models;

public sealed record BridgeRuntimeConfiguration(
    AnalyzerConnectionConfiguration Connection,
    string CloudBaseUrl,
    Guid? DeviceId,
    DateTimeOffset UpdatedAt)
{
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public Guid? EnrollmentId { get; init; }

    public Guid? BranchId { get; init; }

    public string? BranchName { get; init; }

    public string OperatingMode { get; init; } = "paused";

    public string CloudOperatingMode { get; init; } = "setup";

    public long CloudConfigurationRevision { get; init; }

    public IReadOnlyList<AnalyzerMachineProfile>? MachineProfiles { get; init; }

    /// <summary>
    /// A null or empty profile list falls back to one profile derived from Connection, so callers
    /// always get at least one profile.
    /// </summary>
    public IReadOnlyList<AnalyzerMachineProfile> EffectiveMachineProfiles =>
        MachineProfiles is { Count: > 0 } ? MachineProfiles : [AnalyzerMachineProfile.FromLegacy(Connection)];

    public static BridgeRuntimeConfiguration CreateDefault()
    {
        var connection = AnalyzerConnectionConfiguration.MindrayBc20SDefault();
        return new BridgeRuntimeConfiguration(
            connection,
            string.Empty,
            DeviceId: null,
            UpdatedAt: DateTimeOffset.UtcNow)
        {
            OperatingMode = "paused",
            MachineProfiles = [AnalyzerMachineProfile.FromLegacy(connection)]
        };
    }

    public void Validate()
    {
        var profiles = EffectiveMachineProfiles;
        foreach (var profile in profiles)
        {
            profile.Validate();
        }

        // Profiles are checked individually first, and then for duplicate local IDs across the
        // list.
        if (profiles.Select(profile => profile.LocalProfileId).Distinct().Count() != profiles.Count)
        {
            throw new InvalidDataException("Local analyzer profile IDs must be unique.");
        }

        // Profiles without a binding are skipped, so any number of unbound profiles may coexist.
        if (profiles
            .Where(profile => profile.MachineBindingId.HasValue)
            .GroupBy(profile => profile.MachineBindingId)
            .Any(group => group.Count() > 1))
        {
            throw new InvalidDataException("A physical analyzer can be bound only once on this Bridge.");
        }

        // Only acquiring or diagnostic profiles compete for an endpoint; the host is trimmed and
        // upper-cased, so " lab1 " and "LAB1" on port 5100 collide.
        if (profiles
            .Where(profile => profile.Connection.AcquisitionEnabled || profile.Connection.ConnectionOnlyDiagnostic)
            .GroupBy(
                profile => $"{profile.Connection.Host.Trim().ToUpperInvariant()}:{profile.Connection.Port}",
                StringComparer.Ordinal)
            .Any(group => group.Count() > 1))
        {
            throw new InvalidDataException("Two active local profiles cannot use the same analyzer endpoint.");
        }

        if (!BridgeOperatingModes.All.Contains(OperatingMode))
        {
            throw new InvalidDataException("The Bridge operating mode is invalid.");
        }

        if (!BridgeOperatingModes.All.Contains(CloudOperatingMode))
        {
            throw new InvalidDataException("The cloud Bridge operating mode is invalid.");
        }

        // Enrollment and branch must be both set or both absent.
        if (EnrollmentId.HasValue != BranchId.HasValue)
        {
            throw new InvalidDataException("An enrolled Bridge must belong to exactly one branch.");
        }

        // A blank URL counts as not configured; otherwise it must parse as an absolute URI.
        if (!string.IsNullOrWhiteSpace(CloudBaseUrl)
            && !Uri.TryCreate(CloudBaseUrl, UriKind.Absolute, out _))
        {
            throw new InvalidDataException("The ZaldaLor cloud URL is invalid.");
        }
    }
}
