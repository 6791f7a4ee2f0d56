/*
 * Runs a whole live session with stubs/ffmpeg into a temporary folder, once without parts and once
 * with one-minute parts. ffprobe must then find a video and an audio stream in both the recording
 * and the publish target.
 */
using System.Collections.Concurrent;

namespace StreamLive.Tests;

public sealed class RecordingServiceTests
{
    [Theory]
    [InlineData(0, "Stream_*.mkv")]
    [InlineData(1, "Stream_*_Teil_001.mkv")]
    public async Task GoingLiveRecordsPublishesAndReportsTheSendingFormat(int chunkMinutes, string recordingName)
    {
        var folder = Directory.CreateTempSubdirectory("streamlive-").FullName;
        var publishTarget = Path.Combine(folder, "published.flv");
        var options = new RecordingOptions(
            Stubs.Ffmpeg, "Integrated Camera", "Microphone", folder, true, chunkMinutes, publishTarget, 2000,
            new VideoCaptureMode(640, 360, 25));
        using var recording = new RecordingService();
        var log = new ConcurrentQueue<string>();
        var frame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        recording.LogReceived += (_, line) => log.Enqueue(line);
        recording.PreviewFrameReceived += (_, _) => frame.TrySetResult();
        recording.Exited += (_, code) => exited.TrySetResult(code);

        var started = recording.Start(options);
        await frame.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // A second Start while the first session runs must throw.
        Assert.Throws<InvalidOperationException>(() => recording.Start(options));
        // Two seconds of media are written before the stop. A run this short yields only part 001
        // when parts are on.
        await Task.Delay(2000);
        await recording.StopAsync();

        Assert.Equal(0, await exited.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        var recorded = Assert.Single(Directory.GetFiles(folder, recordingName));
        // The returned pattern names the file exactly once its %03d becomes 001.
        Assert.Equal(started.FilePattern!.Replace("%03d", "001"), recorded);
        Assert.Equal("video,audio", Stubs.StreamTypes(recorded));
        Assert.Equal("video,audio", Stubs.StreamTypes(publishTarget));

        var reader = new StreamVideoFormatReader();
        var formats = log.Select(reader.Observe).OfType<StreamVideoFormat>().ToList();
        // The log reports 30 fps although the capture mode asked for 25, so the format comes from
        // the logged output, not from the requested mode.
        Assert.Equal(new StreamVideoFormat(640, 360, 30), Assert.Single(formats));
        Directory.Delete(folder, true);
    }
}
