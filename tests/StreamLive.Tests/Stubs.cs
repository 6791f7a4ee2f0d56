using System.Diagnostics;

namespace StreamLive.Tests;

/// <summary>
/// Finds the camera stand-in stubs/ffmpeg from the repository root and reads files with ffprobe.
/// </summary>
internal static class Stubs
{
    public static string Ffmpeg { get; } = FindFfmpeg();

    private static string FindFfmpeg()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
        {
            var path = Path.Combine(folder.FullName, "stubs", "ffmpeg");
            if (File.Exists(path))
                return path;
        }

        throw new FileNotFoundException("stubs/ffmpeg not found above " + AppContext.BaseDirectory);
    }

    /// <summary>
    /// The codec types of a media file's streams, for example "video,audio".
    /// </summary>
    public static string StreamTypes(string path)
    {
        var info = new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "stream=codec_type", "-of", "csv=p=0", path])
        {
            RedirectStandardOutput = true
        };
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return string.Join(",", output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}
