using System.Diagnostics;
using System.Globalization;

namespace StreamLive;

/// <summary>
/// Beschreibt den von der Kamera angeforderten Aufnahmemodus.
/// </summary>
internal sealed record VideoCaptureMode(int Width, int Height, double? FramesPerSecond = null)
{
    /// <summary>
    /// Fügt die dshow-Eingabeoptionen an, zum Beispiel "-video_size 1280x720 -framerate 30".
    /// </summary>
    public void AddInputArguments(ProcessStartInfo info)
    {
        info.ArgumentList.Add("-video_size");
        info.ArgumentList.Add(string.Create(CultureInfo.InvariantCulture, $"{Width}x{Height}"));
        if (FramesPerSecond is double fps)
        {
            info.ArgumentList.Add("-framerate");
            info.ArgumentList.Add(fps.ToString(CultureInfo.InvariantCulture));
        }
    }
}
