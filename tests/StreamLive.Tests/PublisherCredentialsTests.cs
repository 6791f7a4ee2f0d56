/*
 * Checks that the publish URL carries the trimmed key, percent-escaped. A key is valid only as
 * twelve letters or digits once spaces are trimmed; eleven characters, a hyphen or null fail.
 */
namespace StreamLive.Tests;

public sealed class PublisherCredentialsTests
{
    [Fact]
    public void PublishUrlEscapesTheTrimmedKey()
    {
        Assert.EndsWith("/live?user=publisher&pass=ab%20cd%26x%3D1", PublisherCredentials.BuildPublishUrl("  ab cd&x=1 "));
    }

    [Theory]
    [InlineData(" abcdEFGH1234 ", true)]
    [InlineData("abcdEFGH123", false)]
    [InlineData("abcd-EFGH123", false)]
    [InlineData(null, false)]
    public void StreamKeyNeedsTwelveLettersOrDigits(string? key, bool expected)
    {
        Assert.Equal(expected, PublisherCredentials.LooksLikeStreamKey(key));
    }
}
