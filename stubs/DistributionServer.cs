// Stand-in for the maker's model distribution server (https://distribution.example), which can't be had here.
// An HttpMessageHandler that a test hands to HttpClient: it serves the model catalog and the model files from the bytes
// it is given, written from the calls of DistributionClient and ModelStore. Approving a device token is the administrator's
// act in the real service; here only a test's own call to Approve does it.
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using LumiTranslate.Core;

namespace LumiTranslate.Stubs;

public sealed class DistributionServer(IReadOnlyDictionary<string, byte[]> models) : HttpMessageHandler
{
    private readonly HashSet<string> _approved = [];
    public void Approve(string token) => _approved.Add(token);
    private static string FileName(string id) => "Hy-MT2-1.8B-" + id.ToUpperInvariant() + ".gguf";

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var path = request.RequestUri!.AbsolutePath;
        if (request.Method == HttpMethod.Get && path == "/api/v1/models")
        {
            if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter: { } bearer } || !_approved.Contains(bearer)) return Answer(HttpStatusCode.Unauthorized);
            var data = models.Select(m => new ModelDescriptor(m.Key, "Hy-MT2 " + m.Key.ToUpperInvariant(), FileName(m.Key), m.Value.Length,
                Convert.ToHexStringLower(SHA256.HashData(m.Value)), Convert.ToHexStringLower(SHA1.HashData(m.Value)),
                DistributionClient.Origin + "/downloads/models/" + FileName(m.Key), true, "Hy-MT2-1.8B " + m.Key, m.Key == "q4_k_m", 4096));
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new { data }, options: JsonFiles.Options) });
        }
        var bytes = models.FirstOrDefault(m => path == "/downloads/models/" + FileName(m.Key)).Value;
        if (request.Method != HttpMethod.Get || bytes is null) return Answer(HttpStatusCode.NotFound);
        var from = (int)(request.Headers.Range?.Ranges.Single().From ?? 0);
        if (from >= bytes.Length) return Answer(HttpStatusCode.RequestedRangeNotSatisfiable);
        var response = new HttpResponseMessage(request.Headers.Range is null ? HttpStatusCode.OK : HttpStatusCode.PartialContent) { Content = new ByteArrayContent(bytes, from, bytes.Length - from) };
        if (request.Headers.Range is not null) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, bytes.Length - 1, bytes.Length);
        return Task.FromResult(response);
    }

    private static Task<HttpResponseMessage> Answer(HttpStatusCode code) => Task.FromResult(new HttpResponseMessage(code));
}
