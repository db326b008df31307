/*
 * Builds the HTTP client and requests used for downloading. Each prefers HTTP/2 but falls back to
 * HTTP/1.1 when the server lacks it, and the client allows ten minutes for a large file.
 */
using System.Net;
using System.Net.Http;

namespace Lanlevan.Core.Updates;

public static class DownloadClient
{
    public static HttpRequestMessage Request(HttpMethod method, string url) => new(method, url)
    {
        Version = HttpVersion.Version20,
        VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
    };

    public static HttpClient Create()
    {
        HttpClient http = new()
        {
            Timeout = TimeSpan.FromMinutes(10),
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
        // Headers set here go out on every request made through this client.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Lanlevan/setup (+https://lanlevan.example)");
        http.DefaultRequestHeaders.Accept.ParseAdd("*/*");
        http.DefaultRequestHeaders.AcceptLanguage.ParseAdd("en;q=0.9, *;q=0.5");
        return http;
    }
}
