/*
 * Exposes the hosted inference client as an ILocalModel by sending each prompt with a fixed model
 * name and access token. The reply is deserialized into T using web defaults, which means
 * camel-case, case-insensitive names.
 */
using System.IO;
using System.Text.Json;
using Torveto.Local.Online;

namespace Torveto.Local.Web;

internal sealed class CloudModel(
    CloudInferenceClient client,
    string modelName,
    string accessToken) : ILocalModel
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string ModelName => modelName;

    public async Task<T> GenerateAsync<T>(
        string system, string input, string schema, CancellationToken cancellationToken)
    {
        try
        {
            var result = await client.GenerateAsync(
                accessToken, modelName, system, input, schema, cancellationToken);
            // A JSON null gives a null here and becomes ModelOutputException. Malformed JSON and
            // InvalidDataException do too, while network errors pass through unchanged.
            return JsonSerializer.Deserialize<T>(result, Json)
                ?? throw new ModelOutputException("Cloudový model vrátil prázdny výsledok.");
        }
        catch (Exception e) when (e is JsonException or InvalidDataException)
        {
            throw new ModelOutputException("Cloudový model nevrátil očakávaný formát.");
        }
    }
}
