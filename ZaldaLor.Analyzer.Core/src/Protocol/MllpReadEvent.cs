/*
 * Outcome of one MLLP read; only frame events carry bytes.
 */
namespace ZaldaLor.Analyzer.Core.Protocol;

public sealed record MllpReadEvent(MllpReadEventKind Kind, byte[] Frame = null!);
