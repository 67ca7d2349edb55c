/*
 * Holds workstation cloud settings tagged with a revision, plus constants and checks for the
 * allowed update-channel and diagnostics-level strings.
 */
namespace ZaldaLor.Analyzer.Core.Models;

public sealed record CloudConfiguration(
    string WorkstationName,
    string UpdateChannel,
    string DiagnosticsLevel,
    long Revision,
    DateTimeOffset UpdatedAt);

public static class CloudConfigurationValues
{
    public const string Stable = "stable";
    public const string Preview = "preview";
    public const string Standard = "standard";
    public const string Verbose = "verbose";

    /// <summary>
    /// Matches only the exact lowercase constants, case-sensitively, so "Stable" or null returns
    /// false.
    /// </summary>
    public static bool IsUpdateChannel(string value) => value is Stable or Preview;

    public static bool IsDiagnosticsLevel(string value) => value is Standard or Verbose;
}
