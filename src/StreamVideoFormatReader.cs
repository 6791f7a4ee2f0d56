/*
 * Reads text log lines one at a time and picks out the width, height and optional frame rate of
 * the video stream listed under output 0. Lines must be fed in order, because _insideMainOutput
 * remembers which header section the current line belongs to. Call Reset before reading a new log.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace StreamLive;

internal sealed partial class StreamVideoFormatReader
{
    private bool _insideMainOutput;

    public StreamVideoFormat? Observe(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return null;

        Match outputHeader = OutputHeader().Match(line);
        if (outputHeader.Success)
        {
            // Only "Output #0" opens the section of interest; any other output number closes it.
            _insideMainOutput = outputHeader.Groups["number"].Value == "0";
            return null;
        }

        if (InputOrMappingHeader().IsMatch(line))
        {
            // An input header or the stream mapping header ends the output section.
            _insideMainOutput = false;
            return null;
        }

        // Lines longer than 16 KB are skipped before any further matching.
        if (!_insideMainOutput || line.Length > 16 * 1024 || !MainVideoStream().IsMatch(line))
            return null;

        Match dimensions = Dimensions().Match(line);
        // For example, ", 1920x1080," gives 1920 and 1080; either side outside 1 to 32768 rejects
        // the line.
        if (!dimensions.Success ||
            !int.TryParse(dimensions.Groups["width"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int width) ||
            !int.TryParse(dimensions.Groups["height"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int height) ||
            width is < 1 or > 32768 || height is < 1 or > 32768)
        {
            return null;
        }

        double? frameRate = null;
        Match frameRateMatch = FrameRate().Match(line);
        // The frame rate is optional: ", 29.97 fps" gives 29.97, while a missing or out-of-range
        // value leaves it null and the size is still returned.
        if (frameRateMatch.Success &&
            double.TryParse(frameRateMatch.Groups["fps"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double parsedFrameRate) &&
            double.IsFinite(parsedFrameRate) &&
            parsedFrameRate is > 0 and <= 1000)
        {
            frameRate = parsedFrameRate;
        }

        return new StreamVideoFormat(width, height, frameRate);
    }

    public void Reset() => _insideMainOutput = false;

    [GeneratedRegex(@"^\s*Output #(?<number>[0-9]+),", RegexOptions.CultureInvariant)]
    private static partial Regex OutputHeader();

    [GeneratedRegex(@"^\s*(?:Input #[0-9]+,|Stream mapping:)", RegexOptions.CultureInvariant)]
    private static partial Regex InputOrMappingHeader();

    /// <summary>
    /// Matches "Stream #0:N" with an optional [..] tag and an optional (..) tag, followed by
    /// "Video:".
    /// </summary>
    [GeneratedRegex(@"^\s*Stream #0:[0-9]+(?:\[[^\]\r\n]*\])?(?:\([^\)\r\n]*\))?:\s*Video:", RegexOptions.CultureInvariant)]
    private static partial Regex MainVideoStream();

    /// <summary>
    /// The lookahead requires whitespace, a comma or the end of the line after the size.
    /// </summary>
    [GeneratedRegex(@",\s*(?<width>[0-9]{1,5})x(?<height>[0-9]{1,5})(?=\s|,|$)", RegexOptions.CultureInvariant)]
    private static partial Regex Dimensions();

    [GeneratedRegex(@",\s*(?<fps>[0-9]{1,6}(?:\.[0-9]{1,6})?)\s+fps(?=\s|,|$)", RegexOptions.CultureInvariant)]
    private static partial Regex FrameRate();
}
