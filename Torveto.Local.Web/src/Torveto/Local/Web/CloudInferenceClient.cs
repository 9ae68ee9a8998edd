/*
 * Sends one structured generation request to the hosted model service and returns the raw JSON
 * text of its answer; CloudModel turns that text into the requested type.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Torveto.Local.Web;

/// <summary>
/// Client of the hosted inference endpoint under the given origin.
/// </summary>
internal sealed class CloudInferenceClient(Uri origin, HttpClient? http = null) : IDisposable
{
    readonly HttpClient http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Posts the prompt, the input and the JSON schema with the bearer token; returns the answer
    /// as JSON text. A reply without an answer is an InvalidDataException.
    /// </summary>
    public async Task<string> GenerateAsync(
        string accessToken, string model, string system, string input, string schema,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(model);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, "/api/local/v2/inference"))
        {
            Content = JsonContent.Create(new
            {
                model,
                system,
                input,
                schema = JsonDocument.Parse(schema).RootElement
            })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await http.SendAsync(request, cancellationToken);
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized)
            throw new CloudAccessException();
        if (response.StatusCode is System.Net.HttpStatusCode.Forbidden)
            throw new CloudPermissionException();
        response.EnsureSuccessStatusCode();
        using var body = await JsonDocument.ParseAsync(
            await response.Content.ReadAsStreamAsync(cancellationToken), default, cancellationToken);
        return body.RootElement.TryGetProperty("output", out var output)
            ? output.GetRawText()
            : throw new InvalidDataException("Odpoveď cloudového modelu nemá výsledok.");
    }

    public void Dispose() => http.Dispose();
}
