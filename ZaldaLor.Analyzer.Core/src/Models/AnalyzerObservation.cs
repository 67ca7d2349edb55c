/*
 * Carries one observed result. The three source fields are optional and default to null.
 */
namespace ZaldaLor.Analyzer.Core.Models;

public sealed record AnalyzerObservation(
    string Code,
    string Value,
    string Unit,
    string Flag,
    string? SourceIdentifier = null,
    string? SourceText = null,
    string? SourceCodingSystem = null);
