/*
 * Feeds FFmpeg-style log lines one at a time to a single StreamVideoFormatReader, whose answer
 * depends on the header lines it has seen before.
 */
namespace StreamLive.Tests;

public sealed class StreamVideoFormatReaderTests
{
    private const string VideoLine = "  Stream #0:0: Video: h264, yuv420p(progressive), 1920x1080 [SAR 1:1 DAR 16:9], q=2-31, 6000 kb/s, 29.97 fps, 1k tbn";

    [Fact]
    public void OnlyVideoLinesUnderOutputZeroCount()
    {
        var reader = new StreamVideoFormatReader();

        // Traced: a video line counts only after "Output #0", and "Output #1" does not open that
        // section. An audio line gives null without closing it, while "Stream mapping:" or an
        // "Input" header closes it again.
        Assert.Null(reader.Observe(VideoLine));
        Assert.Null(reader.Observe("Output #1, flv, to 'x':"));
        Assert.Null(reader.Observe(VideoLine));
        Assert.Null(reader.Observe("Output #0, tee, to 'x':"));
        Assert.Null(reader.Observe("  Stream #0:1: Audio: aac (LC), 48000 Hz, stereo, fltp, 160 kb/s"));
        Assert.Equal(new StreamVideoFormat(1920, 1080, 29.97), reader.Observe(VideoLine));
        Assert.Null(reader.Observe("Stream mapping:"));
        Assert.Null(reader.Observe(VideoLine));
        Assert.Null(reader.Observe("Output #0, tee, to 'x':"));
        Assert.Null(reader.Observe("Input #0, lavfi, from 'x':"));
        Assert.Null(reader.Observe(VideoLine));
    }

    [Fact]
    public void FrameRateIsOptionalAndShownInTheLabel()
    {
        var reader = new StreamVideoFormatReader();
        reader.Observe("Output #0, tee, to 'x':");

        // Both lines follow the same header, so each is reported. A line without "fps" still gives
        // a size, and the label adds " · 30 fps" only when a rate was read.
        var withoutRate = reader.Observe("  Stream #0:0: Video: h264, yuv420p, 1280x720, 6000 kb/s");
        var withRate = reader.Observe("  Stream #0:0: Video: h264, yuv420p, 1280x720, 30 fps, 1k tbn");

        Assert.Equal("1280 × 720", withoutRate!.Label);
        Assert.Equal("1280 × 720 · 30 fps", withRate!.Label);
    }
}
