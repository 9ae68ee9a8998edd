/*
 * Starts the local web server: it reads optional Windows package settings, stops with exit code 1
 * if one of the listed read errors occurs, and handles a validation switch without starting
 * anything. When package settings exist, windows mode is forced and startup passes to
 * WindowsWebHost.Run. Otherwise pilot mode binds Kestrel to loopback, registers singleton stores
 * and the account session, and requires a Host, Origin and per-process token check on every API
 * route except the session read. A support feedback callback gathers usage diagnostics and an
 * identity proof for the signed-in account.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Torveto.Local.Access;
using Torveto.Local.Identity;
using Torveto.Local.Online;
using Torveto.Local.Pilot;

// Null means no package settings were found, which selects the environment-driven pilot path
// below.
WindowsDesktopPackage? packageConfiguration;
try
{
    packageConfiguration = WindowsDesktopPackage.Read(AppContext.BaseDirectory);
}
catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or FormatException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
{
    Console.Error.WriteLine("Nastavenie Windows balíka sa nepodarilo načítať: " + exception.Message);
    Environment.ExitCode = 1;
    return;
}

// The switch must be the only argument. The exit code is 0 only when package settings were read,
// so a run without them reports failure.
if (args is { Length: 1 } && args[0] == "--validate-windows-package")
{
    Console.WriteLine(packageConfiguration is null ? "Chýba konfigurácia Windows balíka." : "Konfigurácia Windows balíka je platná.");
    Environment.ExitCode = packageConfiguration is null ? 1 : 0;
    return;
}

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var portText = Environment.GetEnvironmentVariable("TORVETO_WEB_PORT");
// Port precedence is the package setting, then a parseable TORVETO_WEB_PORT, then 5088. For
// example, "abc" with no package gives 5088, while "70000" parses but is rejected on the next
// line.
var port = packageConfiguration?.Port ?? (int.TryParse(portText, out var parsedPort) ? parsedPort : 5088);
if (port is < 1 or > 65535) { throw new ArgumentException("Neplatný TORVETO_WEB_PORT."); }
// Package settings always mean windows mode, whatever TORVETO_WEB_MODE says; without them an
// unset variable means pilot.
var webMode = packageConfiguration is null ? Environment.GetEnvironmentVariable("TORVETO_WEB_MODE") ?? "pilot" : "windows";
if (webMode == "windows")
{
    if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException("Windows režim vyžaduje Windows."); }
    var initializeWindowsStore = args.Contains("--initialize-windows-store", StringComparer.Ordinal);
    // The store initialization switch must stand alone, so it cannot be combined with --no-browser
    // or anything else.
    if (initializeWindowsStore && args.Length != 1)
    {
        throw new ArgumentException("Inicializáciu Windows úložiska spustite bez ďalších argumentov.");
    }
    WindowsWebHost.Run(
        builder,
        port,
        initializeWindowsStore,
        packageConfiguration,
        packageConfiguration is not null && !args.Contains("--no-browser", StringComparer.Ordinal));
    return;
}
// Any mode other than pilot or windows, or the store initialization switch outside windows mode,
// stops startup here.
if (webMode != "pilot" || args.Contains("--initialize-windows-store", StringComparer.Ordinal))
{
    throw new ArgumentException(
        "Windows úložisko vyžaduje TORVETO_WEB_MODE=windows. Dostupné režimy sú pilot a windows.");
}
builder.WebHost.ConfigureKestrel(options =>
{
    // Listening only on the loopback address keeps the server off the network; request bodies are
    // capped at 1 MiB.
    options.Listen(IPAddress.Loopback, port);
    options.Limits.MaxRequestBodySize = 1024 * 1024L;
});
builder.Services.AddSingleton(new LocalStore(Environment.GetEnvironmentVariable("TORVETO_LOCAL_DATA_DIR")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvetoAILocal")));
builder.Services.AddSingleton<ChatStore>();
builder.Services.AddSingleton<JobQueue>();
builder.Services.AddSingleton<TestAccountSession>();
var app = builder.Build();

// The client is created before the try so the finally block disposes it whether app.Run returns or
// throws. TORVETO_LOCAL_SUPPORT_URL points support feedback at another receiver (the stand-in in
// stubs/SupportStub).
var supportOrigin = Environment.GetEnvironmentVariable("TORVETO_LOCAL_SUPPORT_URL") ?? "https://identity.example";
var supportClient = SupportFeedbackEndpoints.CreateClient(new Uri(supportOrigin));
try
{
// 32 random bytes become 64 hex characters, regenerated on every start; the page obtains the token
// from /api/session.
var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
app.Use(async (context, next) =>
{
    context.Response.Headers["X-Frame-Options"] = "DENY";
    context.Response.Headers["Referrer-Policy"] = "no-referrer";
    context.Response.Headers["X-Content-Type-Options"] = "nosniff";
    context.Response.Headers.CacheControl = "no-store";
    context.Response.Headers.ContentSecurityPolicy = $"{LocalWebSecurity.ContentSecurityPolicy} connect-src 'self' {supportOrigin}; frame-ancestors 'none'";
    if (context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase)
        && !(context.Request.Method is "GET" or "HEAD"
            && context.Request.Path.Equals("/api/session", StringComparison.OrdinalIgnoreCase)))
    {
        var host = context.Request.Headers.Host.ToString();
        if (!host.Equals($"127.0.0.1:{port}", StringComparison.OrdinalIgnoreCase)
            || (context.Request.Headers.Origin.FirstOrDefault() is { } origin && origin != $"http://127.0.0.1:{port}")
            || context.Request.Headers["X-Torveto-Local-Token"] != token)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
    }
    await next();
});
// Bad input, state conflicts and unknown ids thrown by any API route become 400, 409 and 404 with
// the message, as the project routes' filter does; a missing folder is bad input (400) and a
// refusing or unreachable model server is 503.
app.Use(async (context, next) =>
{
    try { await next(); }
    catch (Exception ex) when (!context.Response.HasStarted
        && ex is ArgumentException or InvalidOperationException or KeyNotFoundException
        or DirectoryNotFoundException or HttpRequestException)
    {
        context.Response.StatusCode = ex switch
        {
            ArgumentException or DirectoryNotFoundException => StatusCodes.Status400BadRequest,
            HttpRequestException => StatusCodes.Status503ServiceUnavailable,
            KeyNotFoundException => StatusCodes.Status404NotFound,
            _ => StatusCodes.Status409Conflict
        };
        await context.Response.WriteAsJsonAsync(new { error = ex is KeyNotFoundException ? "Nenašlo sa." : ex.Message });
    }
});
app.UseDefaultFiles();
app.UseStaticFiles();
app.MapGet("/api/session", () => new { token, mode = "local" });
// A single id for the whole process, included in the diagnostics of every feedback sent during
// this run.
var supportSessionId = Guid.NewGuid();
SupportFeedbackEndpoints.Map(app, supportClient, async (ctx, receiverVersion, ct) =>
{
    var account = ctx.RequestServices.GetRequiredService<TestAccountSession>();
    var login = account.SupportAccount();
    // A proof is attached only when the receiver version has a value. For version 1 it is checked
    // online and dropped unless the identity is Verified and its subject parses to the signed-in
    // account's user id.
    var proof = receiverVersion.HasValue ? login?.CurrentProof : null;
    if (receiverVersion == 1 && proof is not null)
    {
        using var identityClient = new OnlineEntitlementClient(new Uri(supportOrigin), TimeSpan.FromSeconds(8));
        var identity = await identityClient.ResolveIdentityAsync(proof, supportOrigin, ct);
        if (identity.Status != TorvetoIdentityStatus.Resolved || !Guid.TryParse(identity.Subject, out var subject)
            || subject != login!.Account.UserId)
        { proof = null; }
    }
    var theme = ctx.Request.Headers["X-Torveto-Theme"].ToString();
    var mode = OllamaConnection.ReadEnvironment().Mode;
    var store = ctx.RequestServices.GetRequiredService<LocalStore>();
    // All counts stay null when nobody is signed in; modes 1, 2 and 3 are counted separately, and
    // archived projects come from their own list.
    var projects = login is null ? null : store.List();
    int? activeCount = projects?.Count(p => p.Mode == 1);
    int? cloudCount = projects?.Count(p => p.Mode == 2);
    int? secureCount = projects?.Count(p => p.Mode == 3);
    int? archivedCount = login is null ? null : store.ListArchived().Length;
    // These counts are always sent as null.
    int? documentCount = default, chatCount = default, taxonomyCount = default, jobCount = default;
    // The header is passed on only when it is exactly "light" or "dark"; any other value becomes
    // null.
    var resolvedTheme = theme is "light" or "dark" ? theme : null;
    var stats = new LocalUsageStatistics(activeCount, cloudCount, secureCount, archivedCount, documentCount,
        chatCount, taxonomyCount, jobCount, resolvedTheme, null, null);
    var pc = OperatingSystem.IsWindows()
        ? await WindowsHardwareInfo.ReadUsagePcAsync()
        : new LocalUsagePc(Environment.MachineName, Environment.UserName,
            new LocalUsageHardware(Environment.ProcessorCount, null, null, null),
            new LocalUsageSoftware(RuntimeInformation.OSDescription, RuntimeInformation.OSArchitecture.ToString(),
                RuntimeInformation.ProcessArchitecture.ToString(), RuntimeInformation.FrameworkDescription));
    var diagnostics = new SupportFeedbackEndpoints.Diagnostics(
        new LocalUsageApp("torveto-ai-local", typeof(TestAccountSession).Assembly.GetName().Version!.ToString(), supportSessionId),
        pc,
        stats,
        new SupportFeedbackEndpoints.DiagnosticSettings(null, mode, false, 0, mode is not "disabled", false, "legacy-test"));
    // The account is read again after the awaits. If it no longer equals the one read at the
    // start, for example after a logout, the request fails instead of combining data from two
    // sign-in states.
    if (account.SupportAccount() != login) { throw new UnauthorizedAccessException(); }
    return new SupportFeedbackEndpoints.SupportContext(login?.Installation, proof, diagnostics, login?.Account);
});
app.MapGet("/api/account", (TestAccountSession account) => account.Snapshot());
app.MapPost("/api/account/login", async (TestAccountSession account, CancellationToken ct) => await account.StartAsync(ct));
app.MapPost("/api/account/logout", (TestAccountSession account) => { account.Logout(); return Results.NoContent(); });
PilotProjectEndpoints.Map(app, null, null);
Console.WriteLine($"Torveto AI Local: http://127.0.0.1:{port}");
app.Run();
}
finally { if (supportClient is not null) { supportClient.Dispose(); } }

/// <summary>
/// Record shapes with defaults; an OpenProject that omits Name and Mode gets null and 2.
/// </summary>
internal sealed record OpenProject(string Folder, string? Name = null, int Mode = 2);
internal sealed record RenameProject(string Name);
/// <summary>Požiadavka na presunutie registra medzi režimami.</summary>
internal sealed record ProjectModeRequest(int Mode, bool CloudConsent = false, string? CloudConsentVersion = null);
internal sealed record ProjectModeActor(Guid UserId);
internal sealed record SourcePreviewRequest(string Folder);
internal sealed record SourceChangeRequest(string Folder, string Fingerprint);
