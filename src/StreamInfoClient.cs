/*
 * Sends the stream's display name to the stream-info endpoint as a JSON PUT body with a single
 * name field.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace StreamLive;

internal static class StreamInfoClient
{
    /// <summary>
    /// One shared client serves all calls, and each request times out after 8 seconds.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    public static async Task UpdateNameAsync(string streamName, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, PublisherCredentials.StreamInfoUrl);
        request.Content = JsonContent.Create(new
        {
            name = string.IsNullOrWhiteSpace(streamName) ? "Stream" : streamName.Trim()
        });

        using HttpResponseMessage response = await Client.SendAsync(request, cancellationToken);
        // A non-success status throws instead of returning quietly.
        response.EnsureSuccessStatusCode();
    }
}
