/*
 * Enumerates the kinds of result an MLLP stream read reports: frame, heartbeat or stream end.
 */
namespace ZaldaLor.Analyzer.Core.Protocol;

public enum MllpReadEventKind
{
    Frame,
    Heartbeat,
    EndOfStream
}
