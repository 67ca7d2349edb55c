/*
 * Frames HL7 text in MLLP: a 0x0B start byte, the payload, then 0x1C followed by 0x0D.
 * ReadEventAsync returns one event per call: a heartbeat, a frame payload without its framing
 * bytes, or end of stream. WriteFrameAsync writes that same wrapping around a message.
 */
using System.Text;

namespace ZaldaLor.Analyzer.Core.Protocol;

/// <summary>
/// Reads and writes MLLP frames on a bidirectional analyzer connection.
/// </summary>
public static class MllpStream
{
    public const byte StartBlock = 0x0B;
    public const byte EndBlock = 0x1C;
    public const byte CarriageReturn = 0x0D;
    // Byte the analyzer may send between frames; it is reported as a heartbeat.
    public const byte AnalyzerHeartbeat = 0x02;
    private const int MaximumFrameLength = 1024 * 1024;

    public static async Task<MllpReadEvent> ReadEventAsync(Stream stream, CancellationToken cancellationToken)
    {
        using var frame = new MemoryStream();
        var started = false;
        var previousWasEndBlock = false;
        // Reading one byte per call leaves any bytes after the terminator in the stream for the
        // next call.
        var buffer = new byte[1];

        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                // End of stream between frames is a normal close; inside a frame it is an error.
                if (started)
                {
                    throw new InvalidDataException("The analyzer closed an incomplete MLLP frame.");
                }

                return new MllpReadEvent(MllpReadEventKind.EndOfStream);
            }

            var value = buffer[0];
            if (!started)
            {
                // The heartbeat byte is recognised only between frames, and any other byte before
                // a start block is discarded. Inside a frame, 0x02 is ordinary payload.
                if (value == AnalyzerHeartbeat)
                {
                    return new MllpReadEvent(MllpReadEventKind.Heartbeat);
                }

                if (value == StartBlock)
                {
                    started = true;
                }

                continue;
            }

            if (previousWasEndBlock)
            {
                // After 0x1C only 0x0D may follow, so a 0x1C byte can never be part of a payload.
                if (value != CarriageReturn)
                {
                    throw new InvalidDataException("The analyzer sent an invalid MLLP frame terminator.");
                }

                return new MllpReadEvent(MllpReadEventKind.Frame, frame.ToArray());
            }

            if (value == EndBlock)
            {
                previousWasEndBlock = true;
                continue;
            }

            // The size is checked before each write, so a payload can reach exactly 1,048,576
            // bytes, and the next payload byte throws.
            if (frame.Length >= MaximumFrameLength)
            {
                throw new InvalidDataException("The analyzer message exceeds the allowed MLLP frame size.");
            }

            frame.WriteByte(value);
        }
    }

    public static async Task WriteFrameAsync(Stream stream, string message, CancellationToken cancellationToken)
    {
        var messageBytes = Encoding.UTF8.GetBytes(message);
        // Three extra bytes: one start block before the UTF-8 text and the two terminator bytes
        // after it.
        var bytes = new byte[messageBytes.Length + 3];
        bytes[0] = StartBlock;
        Buffer.BlockCopy(messageBytes, 0, bytes, 1, messageBytes.Length);
        bytes[^2] = EndBlock;
        bytes[^1] = CarriageReturn;
        await stream.WriteAsync(bytes, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }
}
