/*
 * Probes a language-model server in a fixed order and reduces the outcome to one status code.
 * First it reads and validates the version, then lists installed models and keeps those that pass
 * a capability check. If a model was named, it runs a short structured generation and then asks
 * which models are loaded, to report memory placement. The version and model list found so far
 * travel with every later code, including failures.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

internal static class OllamaDiagnostics
{
    /// <summary>
    /// Forces the test answer to be an object whose only property is the boolean ok.
    /// </summary>
    private const string TestSchema = /*lang=json*/ "{\"type\":\"object\",\"properties\":{\"ok\":{\"type\":\"boolean\"}},\"required\":[\"ok\"],\"additionalProperties\":false}";

    internal static async Task<OllamaDiagnostic> CheckAsync(OllamaConnection connection, bool installed, string? model, CancellationToken ct, HttpMessageHandler? transport = null)
    {
        // Disabled connections return before any client is created or request sent.
        if (connection.Mode == "disabled")
            return new OllamaDiagnostic("disabled", null, false, null, null, null);
        string? version = null;
        IReadOnlyList<string>? models = null;
        using var client = connection.CreateClient(transport: transport);

        // Captures version and models by reference, so a failure after discovery still reports
        // what was found.
        OllamaDiagnostic Result(string code, OllamaTestResult? test = null) =>
            new(code, version, version is not null, models?.Count, models, test);
        try
        {
            // One 8-second budget covers the version, tag listing and capability checks together,
            // not each call.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            var value = (await client.GetFromJsonAsync<VersionReply>("api/version", deadline.Token))?.Version;
            // Accepts 1 to 64 characters in dotted three-number form with an optional suffix, e.g.
            // "0.5.7" or "0.6.0-rc1".
            if (value is null || value.Length == 0 || value.Length > 64 || !Regex.IsMatch(value, @"\A[0-9]+\.[0-9]+\.[0-9]+(?:[-+][A-Za-z0-9.+-]+)?\z"))
                return Result("invalid_response");
            version = value;
            using var tags = await client.GetFromJsonAsync<JsonDocument>("api/tags", deadline.Token);
            if (tags is null)
                return Result("invalid_response");
            var discovered = OllamaClient.GetLocalModelNames(tags.RootElement);
            // Separates a server with models that all failed the capability check from an empty
            // one.
            var hasModels = tags.RootElement.GetProperty("models").GetArrayLength() is not 0;
            models = await OllamaClient.CheckModelCapabilitiesAsync(client, discovered, deadline.Token);
            if (models.Count is 0)
                return Result(hasModels ? "incompatible_models" : "no_models");
            if (model is null)
                return Result("ready");
            // Ordinal match, so the requested name must equal a listed name exactly, including
            // case.
            if (!models.Contains(model, StringComparer.Ordinal))
                return Result("model_unavailable");

            // The test gets its own 30-second budget linked only to the caller's token,
            // independent of the discovery deadline.
            using var testDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            testDeadline.CancelAfter(TimeSpan.FromSeconds(30));
            using var testClient = new OllamaClient(model, maxOutputTokens: 512, http: client);
            var start = System.Diagnostics.Stopwatch.StartNew();
            var test = await testClient.GenerateAsync<TestReply>(
                "Toto je test pripojenia Torveto Local. Vráť JSON objekt s poľom ok a hodnotou true.",
                "Napíš testovaciu odpoveď.", TestSchema, testDeadline.Token);
            if (!test.Ok)
                return Result("test_failed");
            // Read only after a passing answer, so the time covers just the generation call.
            var elapsedMs = start.ElapsedMilliseconds;
            // Failures here yield null, so a passed test is still reported without placement data.
            var runner = await ReadRunnerAsync(client, model, ct);
            // Zero, negative or missing context lengths become null.
            var context = runner?.ContextLength is > 0 ? runner.ContextLength : null;
            return Result("ready", new OllamaTestResult(model, elapsedMs, context, runner?.Processor));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Result("timeout");
        }
        catch (HttpRequestException ex)
        {
            // HTTP statuses are checked first; 404 means model_unavailable only once models are
            // listed and one was requested. Without a status, a local server with no version read
            // is not_running or not_installed by the installed flag, else unreachable.
            var code = ex.StatusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "unauthorized",
                HttpStatusCode.NotFound when model is not null && models is not null => "model_unavailable",
                HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable => "busy",
                >= HttpStatusCode.InternalServerError => "server_error",
                not null => "invalid_response",
                _ when ex.HttpRequestError == HttpRequestError.SecureConnectionError => "certificate_error",
                _ when ex.HttpRequestError is HttpRequestError.HttpProtocolError or HttpRequestError.InvalidResponse => "invalid_response",
                _ => version is null && connection.Mode == "local" ? installed ? "not_running" : "not_installed" : "unreachable",
            };
            return Result(code);
        }
        catch (ModelOutputException)
        {
            return Result("test_failed");
        }
        catch (JsonException) { return Result("invalid_response"); }
        catch (InvalidOperationException) { return Result("invalid_response"); }
        catch (NotSupportedException) { return Result("invalid_response"); }
    }

    private sealed record VersionReply(string Version);
    private sealed record TestReply(bool Ok);
    private sealed record RunningModels(IReadOnlyList<RunningModel> Models);

    private sealed record RunningModel(string? Name, long? Size, [property: JsonPropertyName("size_vram")] long? SizeVram, [property: JsonPropertyName("context_length")] int? ContextLength)
    {
        /// <summary>
        /// With size 4000: vram 0 gives cpu, 4000 gives gpu, 1000 gives mixed; missing or zero size
        /// gives null.
        /// </summary>
        internal string? Processor => Size is > 0 and var size && SizeVram is >= 0 and var vram
            ? vram <= 0 ? "cpu" : vram >= size ? "gpu" : "mixed"
            : null;
    }

    /// <summary>
    /// Looks up the named model among loaded ones within 2 seconds, returning null on listed
    /// failures or timeout.
    /// </summary>
    private static async Task<RunningModel?> ReadRunnerAsync(HttpClient client, string model, CancellationToken ct)
    {
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(2));
            var models = await client.GetFromJsonAsync<RunningModels>("api/ps", deadline.Token);
            return models?.Models?.FirstOrDefault(item => item?.Name == model);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException
            or NotSupportedException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
