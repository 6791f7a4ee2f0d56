namespace StreamLive;

/// <summary>
/// Beschreibt ein Capture-Gerät.
/// </summary>
internal sealed record CaptureDevice(
    string DisplayName,
    string InputName,
    string? Label = null)
{
    /// <summary>
    /// Die im Programm angezeigte Kamerabezeichnung.
    /// </summary>
    public override string ToString() => Label ?? DisplayName;
}

/// <summary>
/// Fasst die verfügbaren Video- und Audio-Capture-Geräte zusammen.
/// </summary>
internal sealed record CaptureDevices(
    IReadOnlyList<CaptureDevice> Video,
    IReadOnlyList<CaptureDevice> Audio);
