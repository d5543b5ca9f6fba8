// Stand-in for the web servers the driver code downloads from (Microsoft Update Catalog, Windows Update's download hosts,
// vendors): there is no network here, so an HttpClient built on it answers each request with what was put at that address.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace Sentinel.Core.Drivers;

public sealed class DriverWebSite : HttpMessageHandler
{
    private readonly ConcurrentDictionary<string, byte[]> _pages = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Serves the text or bytes at the URL (query included); any other address answers 404.</summary>
    public void Put(string url, string text) => Put(url, Encoding.UTF8.GetBytes(text));

    public void Put(string url, byte[] content) => _pages[new Uri(url).AbsoluteUri] = content;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var response = _pages.TryGetValue(request.RequestUri!.AbsoluteUri, out var content)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) }
            : new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new ByteArrayContent([]) };
        response.RequestMessage = request;
        return Task.FromResult(response);
    }
}
