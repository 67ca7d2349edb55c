/*
 * Positional record whose value equality compares installation ID, platform, architecture and
 * version together.
 */
namespace ZaldaLor.Analyzer.Core.Models;

public sealed record WorkstationIdentity(
    Guid InstallationId,
    string Platform,
    string Architecture,
    string AppVersion);
