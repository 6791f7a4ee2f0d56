/*
 * Runs one external FFmpeg process that captures a DirectShow video device (and optionally audio),
 * encodes H.264/AAC, and sends it through FFmpeg's tee muxer to an optional local Matroska file or
 * numbered chunk files plus the publish URL. A second, low-rate MJPEG output goes to standard
 * output and is parsed into preview frames, while standard error lines are raised as log text. The
 * current process and the stop flag are shared under one lock. Start must come before StopAsync or
 * Dispose, and the process's own exit handler clears the shared state.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace StreamLive;

internal sealed record RecordingOptions(
    string FfmpegPath,
    string VideoDevice,
    string AudioDevice,
    string RecordingFolder,
    bool SaveRecording,
    int RecordingChunkMinutes,
    string PublishUrl,
    int VideoBitrateKbps,
    VideoCaptureMode? CaptureMode = null);

internal sealed record RecordingStarted(string? FilePattern);

internal sealed class RecordingService : IDisposable
{
    private readonly object _sync = new();
    /// <summary>
    /// The live FFmpeg process, or null when none is running; it is cleared by Exited, Dispose or
    /// never set if startup fails.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// Set while StopAsync is in progress so a second concurrent stop call returns at once instead
    /// of sending another quit.
    /// </summary>
    private bool _stopRequested;

    public event EventHandler<string>? LogReceived;
    public event EventHandler<byte[]>? PreviewFrameReceived;
    public event EventHandler<int>? Exited;

    public bool IsRunning
    {
        get
        {
            lock (_sync)
                return _process is { HasExited: false };
        }
    }

    /// <summary>
    /// Returns the output file path or numbered pattern, or null when SaveRecording is off.
    /// </summary>
    public RecordingStarted Start(RecordingOptions options)
    {
        if (IsRunning)
            throw new InvalidOperationException("Die Aufnahme läuft bereits.");

        // Keeps the bitrate in 1000–20000 kbps, so 500 becomes 1000 and 25000 becomes 20000.
        var bitrate = Math.Clamp(options.VideoBitrateKbps, 1000, 20000);
        var outputTargets = new List<string>();
        string? filePattern = null;

        if (options.SaveRecording)
        {
            Directory.CreateDirectory(options.RecordingFolder);
            AssertFolderWritable(options.RecordingFolder);
            // Invariant culture keeps the file name digits and separators fixed regardless of the
            // user's locale.
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            if (options.RecordingChunkMinutes > 0)
            {
                // The segment muxer replaces %03d with the chunk number, starting at 1, giving
                // names like Stream_…_Teil_001.mkv.
                filePattern = Path.Combine(options.RecordingFolder, $"Stream_{timestamp}_Teil_%03d.mkv");
                // For example, 15 minutes gives segment_time=900; reset_timestamps makes each
                // chunk start at time zero.
                var chunkSeconds = options.RecordingChunkMinutes * 60;
                outputTargets.Add($"[f=segment:onfail=abort:segment_format=matroska:segment_time={chunkSeconds}:reset_timestamps=1:segment_start_number=1]{EscapeTeeTarget(filePattern)}");
            }
            else
            {
                filePattern = Path.Combine(options.RecordingFolder, $"Stream_{timestamp}.mkv");
                // onfail=abort makes a failing file output stop the whole tee, unlike the stream
                // target below.
                outputTargets.Add("[f=matroska:onfail=abort]" + EscapeTeeTarget(filePattern));
            }
        }

        // The stream output ignores failures so recording continues, and buffers through a FIFO
        // that drops packets on overflow and retries after one second; the doubled backslashes
        // escape the colons so the fifo options survive the tee option parsing.
        outputTargets.Add("[f=flv:onfail=ignore:use_fifo=1:fifo_options=drop_pkts_on_overflow=1\\\\:attempt_recovery=1\\\\:recover_any_error=1\\\\:recovery_wait_time=1\\\\:queue_size=900]" + EscapeTeeTarget(options.PublishUrl));

        // Tee targets are separated by |, which is why EscapeTeeTarget escapes that character
        // inside paths and URLs.
        var tee = string.Join("|", outputTargets);
        var input = $"video={options.VideoDevice}";
        if (!string.IsNullOrWhiteSpace(options.AudioDevice))
            input += $":audio={options.AudioDevice}";

        var startInfo = new ProcessStartInfo(options.FfmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };

        AddArguments(startInfo,
            "-hide_banner",
            "-loglevel", "info",
            "-nostats",
            "-progress", "pipe:2",
            "-thread_queue_size", "1024",
            "-rtbufsize", "512M",
            "-f", "dshow");

        // Capture mode arguments are added here so they come before -i and apply to the device
        // input.
        options.CaptureMode?.AddInputArguments(startInfo);

        // The graph splits the input: the stream copy runs at 30 fps and the preview at 4 fps
        // scaled to 480 wide with an even height. At 30 fps, -g 30 and the forced keyframe
        // expression give one keyframe per second. For 6000 kbps, maxrate is 6480k and bufsize
        // 12000k.
        AddArguments(startInfo,
            "-i", input,
            "-filter_complex", "[0:v:0]split=2[stream_input][preview_video];[stream_input]fps=30[stream_video];[preview_video]fps=4,scale=480:-2:flags=fast_bilinear[preview_out]",
            "-map", "[stream_video]",
            "-map", "0:a?",
            "-c:v", "libx264",
            "-preset", "veryfast",
            "-tune", "zerolatency",
            "-pix_fmt", "yuv420p",
            "-b:v", $"{bitrate}k",
            "-maxrate", $"{(int)(bitrate * 1.08)}k",
            "-bufsize", $"{bitrate * 2}k",
            "-g", "30",
            "-keyint_min", "30",
            "-sc_threshold", "0",
            "-force_key_frames", "expr:gte(t,n_forced*1)",
            "-c:a", "aac",
            "-b:a", "160k",
            "-ar", "48000",
            "-ac", "2",
            "-flags", "+global_header",
            "-f", "tee", tee,
            "-map", "[preview_out]",
            "-an",
            "-c:v", "mjpeg",
            "-q:v", "7",
            "-f", "image2pipe",
            "pipe:1");

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // Because of -progress pipe:2, progress key=value lines arrive here along with the regular
        // log.
        process.ErrorDataReceived += (_, args) =>
        {
            if (!string.IsNullOrWhiteSpace(args.Data))
                LogReceived?.Invoke(this, args.Data);
        };
        // State is reset only if this process is still the current one, so a late exit cannot
        // clear a newer process.
        process.Exited += (_, _) =>
        {
            var exitCode = process.ExitCode;
            lock (_sync)
            {
                if (ReferenceEquals(_process, process))
                {
                    _process = null;
                    _stopRequested = false;
                }
            }
            Exited?.Invoke(this, exitCode);
            process.Dispose();
        };

        if (!process.Start())
        {
            process.Dispose();
            throw new InvalidOperationException("FFmpeg konnte nicht gestartet werden.");
        }

        // The process is stored only after it started successfully.
        lock (_sync)
        {
            _stopRequested = false;
            _process = process;
        }

        // Both pipes are drained from here on; a full stderr or stdout pipe would block FFmpeg.
        process.BeginErrorReadLine();
        // Not awaited; the reader ends when stdout closes.
        _ = ReadPreviewFramesAsync(process);
        return new RecordingStarted(filePattern);
    }

    /// <summary>
    /// Sends FFmpeg's "q" quit command so outputs are finalized, waits up to the timeout (12
    /// seconds by default), then kills the process tree.
    /// </summary>
    public async Task StopAsync(TimeSpan? timeout = null)
    {
        Process? process;
        lock (_sync)
        {
            process = _process;
            if (process is null || process.HasExited || _stopRequested)
                return;
            _stopRequested = true;
        }

        try
        {
            try
            {
                await process.StandardInput.WriteLineAsync("q");
                await process.StandardInput.FlushAsync();
                using var cancellation = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(12));
                await process.WaitForExitAsync(cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
        finally
        {
            // Cleared in every case so a later stop call is not blocked.
            lock (_sync)
                _stopRequested = false;
        }
    }

    /// <summary>
    /// Kills immediately without the graceful quit, so open files may not be finalized.
    /// </summary>
    public void Dispose()
    {
        Process? process;
        lock (_sync)
        {
            process = _process;
            _process = null;
            _stopRequested = false;
        }

        if (process is { HasExited: false })
            process.Kill(entireProcessTree: true);
        process?.Dispose();
    }

    /// <summary>
    /// Creates and immediately deletes a uniquely named probe file, turning any failure into an
    /// IOException with the cause attached.
    /// </summary>
    private static void AssertFolderWritable(string folder)
    {
        var probePath = Path.Combine(folder, $".write-test-{Guid.NewGuid():N}");
        try
        {
            using (File.Create(probePath, 1, FileOptions.DeleteOnClose))
            {
            }
        }
        catch (Exception ex)
        {
            throw new IOException("In den Aufnahmeordner kann nicht geschrieben werden: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// For example, C:\Rec\a|b becomes C:\\Rec\\a\|b.
    /// </summary>
    private static string EscapeTeeTarget(string target)
    {
        return target.Replace("\\", "\\\\", StringComparison.Ordinal)
                     .Replace("|", "\\|", StringComparison.Ordinal);
    }

    /// <summary>
    /// Errors from the pipe closing or the process going away end reading silently.
    /// </summary>
    private async Task ReadPreviewFramesAsync(Process process)
    {
        try
        {
            await MjpegFrameReader.ReadAsync(process.StandardOutput.BaseStream, frame =>
                PreviewFrameReceived?.Invoke(this, frame)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// ArgumentList passes each item as its own argument, so values with spaces need no manual
    /// quoting.
    /// </summary>
    private static void AddArguments(ProcessStartInfo info, params string[] arguments)
    {
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
    }
}

internal sealed record StreamVideoFormat(int Width, int Height, double? FramesPerSecond)
{
    /// <summary>
    /// For example, 1920, 1080, 29.97 gives "1920 × 1080 · 29.97 fps", and a missing rate gives
    /// only the size.
    /// </summary>
    public string Label => FramesPerSecond is double fps
        ? $"{Width} × {Height} · {fps.ToString("0.##", CultureInfo.InvariantCulture)} fps"
        : $"{Width} × {Height}";
}
