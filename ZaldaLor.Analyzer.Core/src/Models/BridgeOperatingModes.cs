/*
 * Lists the bridge operating mode names as string constants and gathers them in a set for
 * membership checks.
 */
namespace ZaldaLor.Analyzer.Core.Models;

public static class BridgeOperatingModes
{
    public const string Setup = "setup";
    public const string Diagnostic = "diagnostic";
    public const string LocalTest = "local_test";
    public const string Ready = "ready";
    public const string Production = "production";
    public const string Paused = "paused";
    public const string Revoked = "revoked";

    /// <summary>
    /// The set compares ordinally, so a mode written in different case, such as "Ready", is not a
    /// member.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Setup,
        Diagnostic,
        LocalTest,
        Ready,
        Production,
        Paused,
        Revoked,
    };
}
