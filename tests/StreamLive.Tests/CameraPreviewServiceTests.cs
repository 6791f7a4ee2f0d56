/*
 * Starts the preview with stubs/ffmpeg. A known camera must deliver a whole JPEG, checked by its
 * first bytes FF D8 and last bytes FF D9, and stopping must not raise Exited. An unknown camera
 * must raise Exited with code 1.
 */
namespace StreamLive.Tests;

public sealed class CameraPreviewServiceTests
{
    [Fact]
    public async Task PreviewGivesJpegFramesAndStopsWithoutExited()
    {
        using var preview = new CameraPreviewService();
        var frame = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var exited = false;
        preview.FrameReceived += (_, bytes) => frame.TrySetResult(bytes);
        preview.Exited += (_, _) => exited = true;

        preview.Start(Stubs.Ffmpeg, "Integrated Camera");
        var jpeg = await frame.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await preview.StopAsync();
        // The pause gives a late Exited event time to arrive before the flag is checked.
        await Task.Delay(500);

        Assert.Equal([0xFF, 0xD8], jpeg[..2]);
        Assert.Equal([0xFF, 0xD9], jpeg[^2..]);
        Assert.False(exited);
    }

    [Fact]
    public async Task UnknownCameraRaisesExitedWithOne()
    {
        using var preview = new CameraPreviewService();
        var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        preview.Exited += (_, code) => exited.TrySetResult(code);

        preview.Start(Stubs.Ffmpeg, "Other Camera");

        Assert.Equal(1, await exited.Task.WaitAsync(TimeSpan.FromSeconds(20)));
    }
}
