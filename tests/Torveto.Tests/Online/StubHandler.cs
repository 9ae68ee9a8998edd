/*
 * Answers HTTP requests in place of a server: every request goes to a function the test writes,
 * and PortalAnswer plays the court portal (user, 120 cases in pages of 50, documents of case 5, a
 * download) for a given bearer token.
 */
using System.Net;
using System.Text;

namespace Torveto.Tests.Online;

/// <summary>
/// SendAsync records the method with the path and query in Seen, then returns whatever the test's
/// function builds, synchronously and without looking at cancellation. Json wraps a body with a
/// status. PortalAnswer accepts only the exact bearer header for its token, answering 401 otherwise
/// and 404 for unknown paths.
/// </summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<string> Seen { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Seen.Add($"{request.Method} {request.RequestUri!.PathAndQuery}");
        return Task.FromResult(answer(request));
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage PortalAnswer(HttpRequestMessage request, string token = "tok")
    {
        if (request.Headers.Authorization?.ToString() != "Bearer " + token) return new(HttpStatusCode.Unauthorized);
        var path = request.RequestUri!.AbsolutePath;
        var query = request.RequestUri.Query;
        if (path.EndsWith("/api/user")) return Json("""{"id":7,"meno":"Ján Novák"}""");
        if (path.EndsWith("/api/spisy"))
        {
            // The page is the text after page= up to the next &. A query without page= throws
            // IndexOutOfRangeException here.
            var page = int.Parse(query.Split("page=")[1].Split('&')[0]);
            // Rows start at page*50+1 and number min(50, 120-page*50), floored at zero. For
            // example, page 2 gives ids 101 to 120 and page 3 gives none.
            var rows = Enumerable.Range(page * 50 + 1, Math.Max(0, Math.Min(50, 120 - page * 50)))
                .Select(id => $$$"""{"id":{{{id}}},"spisovaZnacka":"1C/{{{id}}}/2024","sud":{"kod":"OSBA1","nazov":"Okresný súd"}}""");
            return Json($$$"""{"spisy":[{{{string.Join(',', rows)}}}],"pageParams":{"totalCount":120}}""");
        }
        if (path.EndsWith("/api/spisy/5/dokumenty"))
            return Json("""{"dokumenty":[{"spisId":5,"downloadGuid":"g-1","nazov":"Žaloba","velkost":"3"}],"pageParams":{"totalCount":1}}""");
        if (path.EndsWith("/api/spisy/5/dokumenty/g-1/download")) return new(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) };
        return new(HttpStatusCode.NotFound);
    }
}
