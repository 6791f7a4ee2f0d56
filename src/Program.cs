/*
 * Splits the arguments into positional words and known options, then runs one of three commands: a
 * camera preview that writes every frame to one file, a live session that streams and may record,
 * or a request that renames the stream. Preview and live work the same way. Their handlers
 * complete a TaskCompletionSource from the Exited event, and the method races that task against a
 * line read from standard input. Exit code 2 marks a bad call.
 */
using System.Globalization;

namespace StreamLive;

/// <summary>
/// Startet Kameravorschau, Livestream oder Namensänderung von der Kommandozeile.
/// </summary>
internal static class Program
{
    private const string Usage = """
        Aufruf:
          preview <Kamera> [--ffmpeg PFAD] [--frame DATEI]
          live <Kamera> <Streamschlüssel> [--audio NAME] [--folder ORDNER] [--chunk-minutes N] [--bitrate KBPS] [--size BxH] [--fps N] [--ffmpeg PFAD] [--frame DATEI]
          name <Streamname>
        """;

    /// <summary>
    /// Only these names take the next argument as their value. Any other word, including an unknown
    /// option such as "--foo", becomes positional and makes the command pattern fail.
    /// </summary>
    private static readonly string[] KnownOptions =
        ["--audio", "--folder", "--chunk-minutes", "--bitrate", "--size", "--fps", "--ffmpeg", "--frame"];

    /// <summary>
    /// Trennt Befehl und Optionen und führt den Befehl aus; 2 steht für einen falschen Aufruf.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        var positional = new List<string>();
        var options = new Dictionary<string, string>();
        for (var i = 0; i < args.Length; i++)
        {
            // An option name given as the last argument has no value, so it is kept as a
            // positional word. A repeated option overwrites the earlier one, so "--fps 25 --fps
            // 30" yields 30.
            if (KnownOptions.Contains(args[i]) && i + 1 < args.Length)
                options[args[i]] = args[++i];
            else
                positional.Add(args[i]);
        }

        var ffmpegPath = options.GetValueOrDefault("--ffmpeg", "ffmpeg");
        var framePath = options.GetValueOrDefault("--frame", "preview.jpg");
        // The list patterns need the exact number of words, so "preview cam extra" or a bare "live
        // cam" falls through to the usage text.
        return positional switch
        {
            ["preview", var camera] => await PreviewAsync(ffmpegPath, camera, framePath),
            ["live", var camera, var streamKey] => await LiveAsync(ffmpegPath, camera, streamKey, framePath, options),
            ["name", var streamName] => await NameAsync(streamName),
            _ => PrintUsage()
        };
    }

    /// <summary>
    /// Zeigt die Vorschau, bis Enter kommt oder FFmpeg von selbst endet.
    /// </summary>
    private static async Task<int> PreviewAsync(string ffmpegPath, string camera, string framePath)
    {
        using var preview = new CameraPreviewService();
        // RunContinuationsAsynchronously keeps the code after the await from running inline on the
        // thread that raises Exited.
        var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var frames = 0;
        preview.FrameReceived += (_, frame) =>
        {
            File.WriteAllBytes(framePath, frame);
            // The handler runs off the main thread, so the count is raised atomically and read
            // only after StopAsync.
            Interlocked.Increment(ref frames);
        };
        preview.Exited += (_, exitCode) => exited.TrySetResult(exitCode);

        preview.Start(ffmpegPath, camera);
        Console.WriteLine($"Die Vorschau läuft und schreibt nach {framePath}; Enter beendet sie.");
        // If FFmpeg ends first, the result is 1 whatever its exit code was, and no stop is
        // requested.
        if (await Task.WhenAny(WaitForEnterAsync(), exited.Task) == exited.Task)
        {
            Console.WriteLine($"Die Kameravorschau wurde mit Code {exited.Task.Result} beendet.");
            return 1;
        }

        await preview.StopAsync();
        Console.WriteLine($"Die Vorschau ist beendet: {frames} Bilder empfangen.");
        return 0;
    }

    /// <summary>
    /// Sendet und nimmt auf, bis Enter kommt oder FFmpeg endet; gibt FFmpegs Exitcode zurück.
    /// </summary>
    private static async Task<int> LiveAsync(
        string ffmpegPath, string camera, string streamKey, string framePath, Dictionary<string, string> options)
    {
        if (!PublisherCredentials.LooksLikeStreamKey(streamKey))
        {
            Console.Error.WriteLine($"Der Streamschlüssel muss aus {PublisherCredentials.StreamKeyLength} Buchstaben oder Ziffern bestehen.");
            return 2;
        }

        // Missing options take the defaults given here. Text that is present but is not plain
        // digits, such as "-5" or "6k", leads to the usage text and 2.
        if (!TryGetNumber(options, "--chunk-minutes", 0, out var chunkMinutes) ||
            !TryGetNumber(options, "--bitrate", 6000, out var bitrate) ||
            !TryGetCaptureMode(options, out var captureMode))
        {
            return PrintUsage();
        }

        var folder = options.GetValueOrDefault("--folder");
        // The flag after the folder tells whether --folder was given at all. The folder string
        // itself falls back to empty.
        var recordingOptions = new RecordingOptions(
            ffmpegPath,
            camera,
            options.GetValueOrDefault("--audio", ""),
            folder ?? "",
            folder is not null,
            chunkMinutes,
            PublisherCredentials.BuildPublishUrl(streamKey),
            bitrate,
            captureMode);

        using var recording = new RecordingService();
        var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var formatReader = new StreamVideoFormatReader();
        // Every log line goes to standard error. The reader keeps state between lines, so it must
        // see them in order, and it returns a format only for lines it recognises.
        recording.LogReceived += (_, line) =>
        {
            Console.Error.WriteLine(line);
            if (formatReader.Observe(line) is { } format)
                Console.WriteLine("Sendeformat: " + format.Label);
        };
        recording.PreviewFrameReceived += (_, frame) => File.WriteAllBytes(framePath, frame);
        recording.Exited += (_, exitCode) => exited.TrySetResult(exitCode);

        var started = recording.Start(recordingOptions);
        if (started.FilePattern is not null)
            Console.WriteLine("Aufnahme: " + started.FilePattern);
        Console.WriteLine("Der Stream läuft; Enter beendet ihn.");

        // After Enter or end of input the session is stopped. Either way the method then waits for
        // Exited, so the returned code always comes from that event.
        if (await Task.WhenAny(WaitForEnterAsync(), exited.Task) != exited.Task)
            await recording.StopAsync();
        var code = await exited.Task;
        Console.WriteLine($"FFmpeg wurde mit Code {code} beendet.");
        return code;
    }

    /// <summary>
    /// Setzt den Streamnamen auf dem Server; 1 steht für eine gescheiterte Anfrage.
    /// </summary>
    private static async Task<int> NameAsync(string streamName)
    {
        try
        {
            await StreamInfoClient.UpdateNameAsync(streamName);
            Console.WriteLine("Der Streamname wurde gesetzt.");
            return 0;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only request failures and cancellations, which HttpClient also raises on timeout,
            // give 1; any other exception leaves the method.
            Console.Error.WriteLine("Der Streamname konnte nicht gesetzt werden: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Endet mit Enter oder dem Ende der Standardeingabe.
    /// </summary>
    private static Task WaitForEnterAsync() => Task.Run(Console.In.ReadLine);

    /// <summary>
    /// Liest eine ganzzahlige Option; fehlt sie, gilt der Standardwert.
    /// </summary>
    private static bool TryGetNumber(Dictionary<string, string> options, string name, int defaultValue, out int value)
    {
        value = defaultValue;
        // With the option absent the default stands. NumberStyles.None accepts digits only, so a
        // sign, spaces or an overflowing value such as "99999999999" fails, and the caller then
        // prints the usage text.
        return !options.TryGetValue(name, out var text) ||
               int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Liest --size BxH und das optionale --fps; ohne --size bleibt der Kamerastandard.
    /// </summary>
    private static bool TryGetCaptureMode(Dictionary<string, string> options, out VideoCaptureMode? captureMode)
    {
        captureMode = null;
        // Without --size, any --fps is ignored and the camera keeps its own mode.
        if (!options.TryGetValue("--size", out var size))
            return true;

        var parts = size.Split('x');
        double? framesPerSecond = null;
        if (options.TryGetValue("--fps", out var fpsText))
        {
            // Only digits and a decimal point pass: "29.97" gives 29.97, while "30fps" or "-30"
            // fails.
            if (!double.TryParse(fpsText, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var fps))
                return false;
            framesPerSecond = fps;
        }

        // "1280x720" splits into 1280 and 720. "1280X720" or "1280x720x2" fails, because the
        // separator must be a lowercase x and there must be exactly two parts.
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var width) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var height))
        {
            return false;
        }

        captureMode = new VideoCaptureMode(width, height, framesPerSecond);
        return true;
    }

    /// <summary>
    /// Zeigt den Aufruf und meldet einen falschen Aufruf mit 2.
    /// </summary>
    private static int PrintUsage()
    {
        Console.Error.WriteLine(Usage);
        return 2;
    }
}
