namespace ZaldaLor.Analyzer.Core.Protocol;

public enum MllpReadEventKind
{
    Frame,
    Heartbeat,
    EndOfStream
}

/// <summary>
/// Frame is only set for Frame events; it is null for heartbeats and end of stream.
/// </summary>
public sealed record MllpReadEvent(MllpReadEventKind Kind, byte[] Frame = null!);
