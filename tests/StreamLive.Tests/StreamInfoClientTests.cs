/*
 * Checks UpdateNameAsync against a one-request HttpListener. The name is sent trimmed, a blank
 * name becomes "Stream", the method is PUT, and an error status throws HttpRequestException.
 */
using System.Net;

namespace StreamLive.Tests;

public sealed class StreamInfoClientTests
{
    [Theory]
    [InlineData("  Mein Stream ", """{"name":"Mein Stream"}""")]
    [InlineData(" ", """{"name":"Stream"}""")]
    public async Task PutsTheTrimmedNameOrStream(string streamName, string expectedBody)
    {
        var (method, body) = await ServeOnce(HttpStatusCode.NoContent, () => StreamInfoClient.UpdateNameAsync(streamName));

        Assert.Equal("PUT", method);
        Assert.Equal(expectedBody, body);
    }

    [Fact]
    public async Task AFailedStatusThrows()
    {
        await ServeOnce(HttpStatusCode.InternalServerError, () =>
            Assert.ThrowsAsync<HttpRequestException>(() => StreamInfoClient.UpdateNameAsync("Mein Stream")));
    }

    /// <summary>
    /// Answers one request on a free 127.0.0.1 port that STREAMLIVE_STREAM_INFO_URL names while the call runs.
    /// </summary>
    private static async Task<(string Method, string Body)> ServeOnce(HttpStatusCode status, Func<Task> call)
    {
        // Port 0 lets the system pick a free loopback port. The port is released again so that
        // HttpListener can bind the same number.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/api/stream-info/";
        port.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // The variable is set for the whole process and is not reset afterwards.
        Environment.SetEnvironmentVariable("STREAMLIVE_STREAM_INFO_URL", url);

        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            // The body is read before the status is sent, so the request finishes only after the
            // server has captured it.
            var body = await reader.ReadToEndAsync();
            context.Response.StatusCode = (int)status;
            context.Response.Close();
            return (context.Request.HttpMethod, body);
        });
        // The call is awaited first. The served task then gets 20 seconds, so a request that never
        // arrives fails the test instead of hanging.
        await call();
        return await served.WaitAsync(TimeSpan.FromSeconds(20));
    }
}
