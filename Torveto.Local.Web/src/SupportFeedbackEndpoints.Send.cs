/*
 * Sends one feedback message from the local page to the maker's support service: the body is
 * capped and read strictly, the context (installation, account proof, diagnostics) is read for the
 * receiver's diagnostics version, and the message is posted with the proof as bearer token. Only a
 * receipt that confirms the message, for the same account when one is signed in, counts as sent.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

internal static partial class SupportFeedbackEndpoints
{
    /// <summary>
    /// 413 for a body over MaxRequestBytes, 400 for a malformed or incomplete message, 409 when a
    /// signed-in account has no current proof for a receiver that checks it, 502 when the service
    /// is unreachable or does not confirm the message.
    /// </summary>
    private static async Task<IResult> SendAsync(HttpRequest request, HttpClient client,
        ReadContext readContext, CancellationToken ct)
    {
        if (request.ContentLength is > MaxRequestBytes)
            return Error(StatusCodes.Status413PayloadTooLarge, "Správa je príliš dlhá.");
        Feedback? feedback;
        try
        {
            using var body = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            while ((read = await request.Body.ReadAsync(buffer, ct)) > 0)
            {
                if (body.Length + read > MaxRequestBytes)
                    return Error(StatusCodes.Status413PayloadTooLarge, "Správa je príliš dlhá.");
                body.Write(buffer, 0, read);
            }
            feedback = JsonSerializer.Deserialize<Feedback>(body.ToArray(), Json);
        }
        catch (JsonException) { feedback = null; }
        if (feedback is null || string.IsNullOrWhiteSpace(feedback.Kind) || feedback.Kind.Length > 40
            || string.IsNullOrWhiteSpace(feedback.Subject) || feedback.Subject.Length > 200
            || string.IsNullOrWhiteSpace(feedback.Message) || feedback.Message.Length > 20_000
            || (feedback.ReplyTo?.Length ?? 0) > 320 || (feedback.Excerpt?.Length ?? 0) > 8_000)
            return Error(StatusCodes.Status400BadRequest, "Vyplň druh, predmet a text správy.");
        var version = await ReceiverVersionAsync(client, ct);
        var context = await readContext(request.HttpContext, version, ct);
        if (context.Account is not null && context.Bearer is null && version >= 1)
            return AccountProofRequired();
        using var message = new HttpRequestMessage(HttpMethod.Post, "/api/local/v2/support/feedback")
        {
            Content = JsonContent.Create(new
            {
                feedback.Kind, feedback.ReplyTo, feedback.Subject, feedback.Message, feedback.Excerpt,
                context.Installation,
                diagnostics = feedback.IncludeDiagnostics ? BoundDiagnostics(context.Diagnostics) : null,
                diagnosticsVersion = version
            }, options: Json)
        };
        if (context.Bearer is not null)
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", context.Bearer);
        try
        {
            using var response = await client.SendAsync(message, ct);
            if (response.StatusCode != HttpStatusCode.OK) return Unconfirmed();
            var receipt = await response.Content.ReadFromJsonAsync<Receipt>(Json, ct);
            if (receipt is not { Sent: true } || receipt.UserId != context.Account?.UserId)
                return Unconfirmed();
            return Results.Ok(new { sent = true });
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return Error(StatusCodes.Status502BadGateway,
                "Podporu sa nepodarilo kontaktovať. Skontroluj pripojenie a skús to znova.");
        }
    }
}
