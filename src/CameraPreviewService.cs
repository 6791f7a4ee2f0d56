using System.Diagnostics;
using System.IO;

namespace StreamLive;

/// <summary>
/// Zeigt Webcams als verlustbehaftete 4-fps-JPEG-Frames und ohne Kamerastandardpuffer.
/// </summary>
internal sealed class CameraPreviewService : IDisposable
{
    /// <summary>
    /// Schützt Prozessreferenzen vor dem gleichzeitigen Dispose.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Hält den aktuellen FFmpeg-Vorschauprozess.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// Hält einen bewusst beendeten Vorschauprozess, bis dessen letzter Stream abgelaufen ist.
    /// </summary>
    private Process? _stoppingProcess;
    /// <summary>
    /// Verhindert weitere Prozessstarts nach dem Anwendungsende.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Meldet ein vollständig dekodiertes JPEG-Vorschaubild.
    /// </summary>
    public event EventHandler<byte[]>? FrameReceived;

    /// <summary>
    /// Meldet den Exitcode des verlorenen Vorschauprozesses.
    /// </summary>
    public event EventHandler<int>? Exited;

    /// <summary>
    /// Prüft atomar, ob ein nicht beendeter FFmpeg-Prozess existiert.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (_sync)
            {
                return _process != null && !_process.HasExited;
            }
        }
    }

    /// <summary>
    /// Startet die verzögerungsarme 4-fps-Vorschau.
    /// </summary>
    public void Start(string ffmpegPath, string videoDevice)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // A process that has already exited but has not yet been cleared by its monitor does
            // not block a restart. Its monitor then finds a different process in _process and
            // raises no Exited event for the old one.
            if (_process != null && !_process.HasExited)
            {
                throw new InvalidOperationException("Die Kameravorschau läuft bereits.");
            }
        }

        var info = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        // ArgumentList quotes each entry separately, so a device name with spaces stays a single
        // argument. scale=480:-2 keeps the aspect ratio with an even height, for example 1920x1080
        // becomes 480x270.
        AddArguments(
            info,
            "-hide_banner",
            "-loglevel",
            "error",
            // 512 schützt gegen kurze Leserverzögerungen.
            "-thread_queue_size",
            "512",
            // FFmpeg fordert diese 256-MB-Arena lazy an und reserviert sie nicht
            // als physische RAM-/Pagefile-Zusage; sie schützt vor Kaltstartabbrüchen.
            "-rtbufsize",
            "256M",
            "-f",
            "dshow",
            "-i",
            $"video={videoDevice}",
            "-an",
            "-vf",
            // 4 fps ergeben ein Vorschaubild alle 250 ms.
            "fps=4,scale=480:-2:flags=fast_bilinear",
            "-c:v",
            "mjpeg",
            "-q:v",
            "7",
            "-f",
            "image2pipe",
            "pipe:1");

        var process = new Process { StartInfo = info };
        // Der Standardfehlerkanal wird aktiv geleert, ohne den FFmpeg-Codec-
        // Zustand in den UI-Speicher zu kopieren. Ein voller stderr-Puffer
        // würde FFmpeg sonst blockieren.
        process.ErrorDataReceived += static (_, _) =>
        {
        };
        if (!process.Start())
        {
            process.Dispose();
            throw new InvalidOperationException("Die Kameravorschau konnte nicht gestartet werden.");
        }

        // Dispose may have run while FFmpeg was starting outside the lock, so a process started
        // after that is killed here rather than left running without an owner.
        lock (_sync)
        {
            if (_disposed)
            {
                process.Kill(entireProcessTree: true);
                process.Dispose();
                throw new ObjectDisposedException(nameof(CameraPreviewService));
            }

            _process = process;
        }

        // The handler is attached before Start, and reading begins only after the process is
        // stored, so stderr is drained for the whole run.
        process.BeginErrorReadLine();

        // The monitor is not awaited. It alone clears the references and raises Exited.
        _ = MonitorAsync(process);
    }

    /// <summary>
    /// Beendet FFmpeg und dessen DirectShow-Kindprozess.
    /// </summary>
    public async Task StopAsync(TimeSpan? timeout = null)
    {
        Process? process;
        lock (_sync)
        {
            process = _process;
            if (process == null)
            {
                return;
            }

            // Als stoppender Prozess markiert, meldet der Monitor nach dem
            // Lesen bis EOF kein unerwartetes Ende.
            _process = null;
            // StopAsync leaves disposal to the monitor, which disposes the process once stdout
            // reaches EOF or the read fails.
            _stoppingProcess = process;
        }

        try
        {
            if (!process.HasExited)
            {
                // The process can exit between the HasExited check and Kill. Kill then throws
                // InvalidOperationException, which is caught below.
                process.Kill(entireProcessTree: true);
            }

            // Without a timeout, the wait is limited to two seconds.
            using var cancellation = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(2));
            // Der Vorschauprozess soll nie stehenbleiben; das Warten ist daher
            // begrenzt, und der Monitor räumt den Prozess nach dessen Ende auf.
            await process.WaitForExitAsync(cancellation.Token);
        }
        catch (InvalidOperationException)
        {
            // Der Prozess ist bereits beendet.
        }
        catch (OperationCanceledException)
        {
            // Das Programmende darf nicht ewig auf einen blockierten Streamkanal
            // warten. Der Monitor räumt den bereits getrennten Prozess ja ohnehin auf.
        }
    }

    /// <summary>
    /// Liest Ausgabe und Exitcode des Vorschauprozesses.
    /// </summary>
    private async Task MonitorAsync(Process process)
    {
        // The code stays -1 when reading or waiting fails, so Exited can then report -1 instead of
        // a real exit code.
        var exitCode = -1;
        try
        {
            await MjpegFrameReader.ReadAsync(
                process.StandardOutput.BaseStream,
                frame => FrameReceived?.Invoke(this, frame));
            // Only after EOF is the exit waited for, so that ExitCode can be read.
            await process.WaitForExitAsync();
            exitCode = process.ExitCode;
        }
        catch (Exception exception) when (
            exception is IOException
            or ObjectDisposedException
            or InvalidOperationException)
        {
            // Die Vorschau ist unkritisch. Ein unerwartetes Ende wird
            // anschließend über das Exited-Ereignis gemeldet.
        }
        finally
        {
            var unexpectedlyExited = ClearProcess(process);
            process.Dispose();
            if (unexpectedlyExited)
            {
                Exited?.Invoke(this, exitCode);
            }
        }
    }

    /// <summary>
    /// Prüft, ob der beobachtete Prozess ohne unseren Stop-Aufruf geendet hat.
    /// </summary>
    private bool ClearProcess(Process process)
    {
        lock (_sync)
        {
            // A Start that follows may already have replaced _process, so the old monitor only
            // clears references that still point to its own process.
            var processWasActive = ReferenceEquals(_process, process);
            var processWasStopping = ReferenceEquals(_stoppingProcess, process);
            if (processWasActive)
            {
                _process = null;
            }

            if (processWasStopping)
            {
                _stoppingProcess = null;
            }

            // Nur ein nicht absichtlich gestoppter Prozess gilt als unerwartet beendet.
            return processWasActive && !processWasStopping;
        }
    }

    /// <summary>
    /// Stoppt einen laufenden Vorschauprozess deterministisch.
    /// </summary>
    public void Dispose()
    {
        Process? process;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            process = _process;
            _process = null;

            // Als stoppender Prozess markiert, meldet der Monitor kein
            // unerwartetes Ende.
            _stoppingProcess = process;
        }

        try
        {
            if (process != null && !process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
            // Der Prozess ist bereits beendet und wird geschlossen.
        }

        process?.Dispose();
    }

    /// <summary>
    /// Fügt Parameter variablenreicher Quellen korrekt maskiert an.
    /// </summary>
    private static void AddArguments(ProcessStartInfo info, params string[] arguments)
    {
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }
    }
}
