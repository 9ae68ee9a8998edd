/*
 * Provides two local endpoints. The GET returns the installation, the bound account and
 * size-capped diagnostics, all taken from a caller-supplied context reader. The POST hands the
 * request to SendAsync along with the shared client and that same reader. One HttpClient per
 * origin is created by CreateClient and passed into Map, so every call shares its connection pool
 * and limits. A capabilities probe asks the support service for its diagnostics version within
 * three seconds and falls back to 0 on any ordinary failure. Error responses are JSON objects with
 * a single error field.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Online;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

internal static partial class SupportFeedbackEndpoints
{
    internal const string Route = "/api/support/feedback";
    internal const string ContextRoute = "/api/support/context";
    internal const int MaxRequestBytes = 36 * 1024;
    /// <summary>
    /// The context route calls this with a null receiverVersion.
    /// </summary>
    internal delegate Task<SupportContext> ReadContext(HttpContext context, int? receiverVersion, CancellationToken ct);

    internal sealed class SupportContext
    {
        /// <summary>
        /// These fields are assigned only in the constructor and have no setters, so a context does
        /// not change after it is built.
        /// </summary>
        private string _installation; private string _bearer; private Diagnostics _diagnostics; private Account _account;
        public SupportContext(string installation, string bearer, Diagnostics diagnostics, Account account)
        { _installation=installation;_bearer=bearer;_diagnostics=diagnostics;_account=account; }
        internal string Installation=>_installation; internal string Bearer=>_bearer; internal Diagnostics Diagnostics=>_diagnostics;
        internal Account Account=>_account;
    }

    private sealed record Feedback(string Kind, string ReplyTo, string Subject, string Message, string Excerpt,
        bool IncludeDiagnostics = false);
    private sealed record Receipt(bool Sent, Guid? UserId);
    internal sealed record DiagnosticSettings(
        string DefaultModel,
        string OllamaMode,
        bool OllamaManaged,
        long OllamaRevision,
        bool? OllamaEnabled,
        bool EssConfigured,
        string PairingMode);
    internal sealed record Diagnostics(LocalUsageApp App, LocalUsagePc Pc, LocalUsageStatistics Data, DiagnosticSettings Settings);
    internal sealed record Account(Guid UserId, string DisplayName, string Email, string Plan,
        DateTimeOffset? ValidUntilUtc, DateTimeOffset? UpdatedUtc);
    /// <summary>
    /// Web defaults give camelCase names. Disallow makes deserializing unknown properties throw
    /// JsonException. WhenWritingNull drops null members, so a cleared model list disappears from
    /// the output.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        DefaultIgnoreCondition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Throws UnauthorizedAccessException when the subject is missing, not a Guid, or Guid.Empty. A
    /// null profile still yields an account with only UserId set.
    /// </summary>
    internal static Account ReadBoundAccount(IdentityStore identities, Guid localUser, string issuer)
    {
        if (!Guid.TryParse(identities.FindUniqueActiveSubject(localUser,issuer),out var userId)||userId==Guid.Empty)
            throw new UnauthorizedAccessException();
        var profile = identities.ReadAccountProfile(localUser,issuer);
        return new(userId,profile?.DisplayName,profile?.Email,profile?.Plan,
            profile?.ValidUntilUtc,profile?.UpdatedUtc);
    }

    internal static HttpClient CreateClient(Uri origin)
    {
        // Redirects and cookies are off, pooled connections are recycled every five minutes, and
        // buffered response bodies over 4096 bytes fail with HttpRequestException.
        return new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect=false,UseCookies=false,PooledConnectionLifetime=TimeSpan.FromMinutes(5)
        })
        {BaseAddress=origin,Timeout=TimeSpan.FromSeconds(35),MaxResponseContentBufferSize=4096};
    }
    internal static void Map(IEndpointRouteBuilder app,HttpClient client,ReadContext readContext)
    {
        app.MapGet(ContextRoute,async (HttpContext ctx,CancellationToken ct)=>
        {
            var current=await readContext(ctx,null,ct);
            return Results.Ok(new{current.Installation,current.Account,diagnostics=BoundDiagnostics(current.Diagnostics)});
        });
        app.MapPost(Route,(HttpRequest request,CancellationToken ct)=>
            SendAsync(request,client,readContext,ct));
    }
    private static Diagnostics BoundDiagnostics(Diagnostics diagnostics)
    {
        // Serialization happens only when Models is present. For example, a 20,000-byte result
        // exceeds 16,384, so Models is nulled and ModelsTruncated is set. Size is not rechecked
        // afterwards.
        if(diagnostics.Data.Models!=null&&
            JsonSerializer.SerializeToUtf8Bytes(diagnostics,Json).Length>16*1024)
        {
            diagnostics=diagnostics with{Data=diagnostics.Data with
            {Models=null,ModelsTruncated=true}};
        }
        return diagnostics;
    }

    private static IResult AccountProofRequired()=> Error(StatusCodes.Status409Conflict,
        "Pre odoslanie pod účtom Torveto otvor Účet Torveto a zvoľ Aktualizovať údaje účtu. Potom znovu odošli rozpísanú správu.");

    private static async Task<int> ReceiverVersionAsync(HttpClient client,CancellationToken ct)
    {
        // The linked source adds a three-second limit while still honoring the caller's
        // cancellation.
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            using var response=await client.GetAsync(
                "/api/local/v2/support/feedback/capabilities",deadline.Token);
            // Any status other than 200, or a media type other than exactly application/json,
            // means version 0.
            if(response.StatusCode!=HttpStatusCode.OK||
                response.Content.Headers.ContentType?.MediaType!=
                    "application/json")return 0;
            var document=await response.Content.ReadFromJsonAsync<JsonElement>(deadline.Token);
            // {"diagnosticsVersion":2} yields 2. A string value, a missing property, a non-object
            // document or a number outside the int range all yield 0.
            return document.ValueKind==JsonValueKind.Object &&
                document.TryGetProperty("diagnosticsVersion",out var value)&&
                value.ValueKind==JsonValueKind.Number&&value.TryGetInt32(out var version)?
                        version:0;
        }
        catch(Exception ex) when(ex is HttpRequestException or IOException or
            JsonException||ex is OperationCanceledException&&!ct.IsCancellationRequested)
        { return 0; }
    }

    private static IResult Unconfirmed()
    { return Error(StatusCodes.Status502BadGateway,"Prijatie správy sa nepodarilo potvrdiť. Stav môžeš overiť na podpore."); }
    /// <summary>
    /// The anonymous object serializes as {"error": message} with the given status code.
    /// </summary>
    private static IResult Error(int status,string error)=>Results.Json(new{error},statusCode:status);
}
