/*
 * Feeds byte arrays to MjpegFrameReader.ReadAsync and collects each frame handed to the callback.
 */
namespace StreamLive.Tests;

public sealed class MjpegFrameReaderTests
{
    /// <summary>
    /// Hands out at most one byte a read, so every marker is split across reads.
    /// </summary>
    private sealed class OneByteStream(byte[] data) : MemoryStream(data)
    {
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            base.ReadAsync(buffer[..Math.Min(1, buffer.Length)], cancellationToken);
    }

    private static async Task<List<byte[]>> ReadFrames(Stream input)
    {
        var frames = new List<byte[]>();
        await MjpegFrameReader.ReadAsync(input, frames.Add);
        return frames;
    }

    [Fact]
    public async Task FindsMarkersSplitAcrossReadsAndDropsBytesBetweenFrames()
    {
        // Traced: the 01 before the first FF D8 is skipped, and frame one is FF D8 10 FF D9. Then
        // 02 FF 03 holds no start marker and is dropped, frame two is FF D8 20 FF D9, and the
        // trailing FF never completes a marker.
        byte[] data = [0x01, 0xFF, 0xD8, 0x10, 0xFF, 0xD9, 0x02, 0xFF, 0x03, 0xFF, 0xD8, 0x20, 0xFF, 0xD9, 0xFF];

        var frames = await ReadFrames(new OneByteStream(data));

        Assert.Equal(2, frames.Count);
        Assert.Equal([0xFF, 0xD8, 0x10, 0xFF, 0xD9], frames[0]);
        Assert.Equal([0xFF, 0xD8, 0x20, 0xFF, 0xD9], frames[1]);
    }

    [Fact]
    public async Task DropsAFrameOverFourMebibytes()
    {
        // The frame begun at byte 0 has no end marker until the last bytes, beyond four MiB. Only
        // the small frame starting five bytes from the end is expected.
        var data = new byte[5 * 1024 * 1024];
        data[0] = 0xFF;
        data[1] = 0xD8;
        data[^5] = 0xFF;
        data[^4] = 0xD8;
        data[^3] = 0x30;
        data[^2] = 0xFF;
        data[^1] = 0xD9;

        var frames = await ReadFrames(new MemoryStream(data));

        Assert.Equal([0xFF, 0xD8, 0x30, 0xFF, 0xD9], Assert.Single(frames));
    }
}
