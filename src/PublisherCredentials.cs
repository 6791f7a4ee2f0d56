/*
 * Holds the publishing endpoints and account name, and builds the authenticated publish URL. The
 * publish and stream-info URLs can be overridden through environment variables, which are read
 * again on every access.
 */
namespace StreamLive;

internal static class PublisherCredentials
{
    public const string Host = "live.broadcast.example";
    public static string PublishUrl => Environment.GetEnvironmentVariable("STREAMLIVE_PUBLISH_URL") ?? "rtmp://live.broadcast.example:1935/live";
    public const string WebsiteUrl = "https://live.broadcast.example";
    public const string StatisticsUrl = "https://live.broadcast.example/statistik.html";
    public static string StreamInfoUrl => Environment.GetEnvironmentVariable("STREAMLIVE_STREAM_INFO_URL") ?? "https://live.broadcast.example/api/stream-info";
    public const string HlsPlaylistUrl = "https://live.broadcast.example/hls/live/index.m3u8";
    public const string User = "publisher";
    public const int StreamKeyLength = 12;

    public static string BuildPublishUrl(string streamKey)
    {
        string escapedUser = Uri.EscapeDataString(User);
        // The key is trimmed before escaping, so " ab12 " becomes "pass=ab12".
        string escapedStreamKey = Uri.EscapeDataString(streamKey.Trim());
        return PublishUrl + "?user=" + escapedUser + "&pass=" + escapedStreamKey;
    }

    public static bool LooksLikeStreamKey(string? value)
    {
        // A valid key is exactly 12 characters after trimming, all letters or digits;
        // char.IsLetterOrDigit also accepts non-ASCII letters.
        return value is not null && value.Trim().Length == StreamKeyLength && value.Trim().All(char.IsLetterOrDigit);
    }
}
