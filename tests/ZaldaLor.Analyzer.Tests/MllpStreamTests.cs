/*
 * Checks MLLP framing both ways: ReadEventAsync returns one event per call from a stream, and
 * WriteFrameAsync writes one framed message. Each input is a set of byte arrays joined into a
 * MemoryStream and read in sequence.
 */
using System.Text;
using ZaldaLor.Analyzer.Core.Protocol;

namespace ZaldaLor.Analyzer.Tests;

public sealed class MllpStreamTests
{
    private static MemoryStream Bytes(params byte[][] parts) => new(parts.SelectMany(part => part).ToArray());

    private static byte[] Text(string value) => Encoding.UTF8.GetBytes(value);

    [Fact]
    public async Task ReadEventAsync_returns_heartbeat_then_frame_then_end_of_stream()
    {
        // The newline after the heartbeat byte gives no event of its own: the second read already
        // returns the frame, with the framing bytes stripped from its payload.
        using var stream = Bytes([MllpStream.AnalyzerHeartbeat, (byte)'\n', MllpStream.StartBlock], Text("MSH|x"), [MllpStream.EndBlock, MllpStream.CarriageReturn]);

        var heartbeat = await MllpStream.ReadEventAsync(stream, CancellationToken.None);
        var frame = await MllpStream.ReadEventAsync(stream, CancellationToken.None);
        var end = await MllpStream.ReadEventAsync(stream, CancellationToken.None);

        Assert.Equal(MllpReadEventKind.Heartbeat, heartbeat.Kind);
        Assert.Equal(MllpReadEventKind.Frame, frame.Kind);
        Assert.Equal("MSH|x", Encoding.UTF8.GetString(frame.Frame));
        Assert.Equal(MllpReadEventKind.EndOfStream, end.Kind);
    }

    [Fact]
    public async Task ReadEventAsync_refuses_bad_terminator_incomplete_frame_and_oversize()
    {
        // 1024 * 1024 + 1 = 1,048,577 bytes, one past 1 MiB, framed correctly so that only the
        // size is at fault.
        var oversize = Enumerable.Repeat((byte)'A', 1024 * 1024 + 1).ToArray();
        byte[][][] cases =
        [
            [[MllpStream.StartBlock], Text("MSH|x"), [MllpStream.EndBlock, (byte)'x']],
            [[MllpStream.StartBlock], Text("MSH|x")],
            [[MllpStream.StartBlock], oversize, [MllpStream.EndBlock, MllpStream.CarriageReturn]],
        ];

        // The cases are an end block followed by a byte other than carriage return, a stream that
        // ends before any end block, and the oversize payload.
        foreach (var parts in cases)
        {
            using var stream = Bytes(parts);
            await Assert.ThrowsAsync<InvalidDataException>(() => MllpStream.ReadEventAsync(stream, CancellationToken.None));
        }
    }

    [Fact]
    public async Task WriteFrameAsync_wraps_the_message_in_mllp_framing()
    {
        using var stream = new MemoryStream();

        await MllpStream.WriteFrameAsync(stream, "MSA|AA|1", CancellationToken.None);

        Assert.Equal([MllpStream.StartBlock, .. Text("MSA|AA|1"), MllpStream.EndBlock, MllpStream.CarriageReturn], stream.ToArray());
    }
}
