/*
 * Builds an HttpClient with only its request timeout set.
 */
namespace PrivaTia.Network;

public static class HttpClientFactory
{
    public static HttpClient Create(TimeSpan timeout) => new() { Timeout = timeout };
}
