/*
 * Builds a checked description of an Ollama server connection, either from environment variables
 * or from explicit factory calls, in one of three modes: local loopback, office HTTPS server, or
 * disabled. ReadEnvironment and Office both send the URL through ParseAddress and the token
 * through ValidateToken, so a token is only stored next to an HTTPS address. CreateClient turns
 * the stored address and token into an HttpClient. Its TransportHandler replaces transport
 * failures and non-success statuses with Slovak messages that name the local or office service.
 * The two records at the end hold diagnostic results.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

internal sealed class OllamaConnection
{
    const string ServerUrlSetting = "TORVETO_LOCAL_OLLAMA_URL";
    const string ServerTokenSetting = "TORVETO_LOCAL_OLLAMA_TOKEN";
    const string LocalPortSetting = "TORVETO_LOCAL_OLLAMA_PORT";
    const string DisabledSetting = "TORVETO_LOCAL_OLLAMA_DISABLED";

    /// <summary>
    /// This field is private and is read only by CreateClient, where it becomes the Authorization
    /// header; HasToken reports only whether a token is present.
    /// </summary>
    readonly string? token;

    OllamaConnection(string mode, Uri? address, string? token = null)
    {
        Mode = mode;
        Address = address;
        this.token = token;
    }

    internal string Mode { get; }
    internal Uri? Address { get; }
    internal bool HasToken => token is not null;

    /// <summary>
    /// Only null is tested, so a variable set to an empty string still counts as configured.
    /// </summary>
    internal static bool IsEnvironmentConfigured =>
        Environment.GetEnvironmentVariable(ServerUrlSetting) is not null ||
        Environment.GetEnvironmentVariable(ServerTokenSetting) is not null ||
        Environment.GetEnvironmentVariable(LocalPortSetting) is not null ||
        Environment.GetEnvironmentVariable(DisabledSetting) is not null;

    internal static OllamaConnection ReadEnvironment()
    {
        // Zadefinovaný zápis musí mať jasné pravidlá; inak by zo zabudnutej či preklepnutej premennej ticho vzniklo lokálne pripojenie.
        var disabled = Environment.GetEnvironmentVariable(DisabledSetting);
        // Only the exact value "1" disables the connection. This check runs first, so disabling
        // wins even over a malformed URL, port or token.
        if (disabled == "1")
            return Disabled();
        // Unset or "0" continues; any other value, such as "true" or " 1", throws.
        if (disabled is not null and not "0")
            throw new ArgumentException($"{DisabledSetting} musí mať hodnotu 0 alebo 1.");

        var serverUrl = Environment.GetEnvironmentVariable(ServerUrlSetting);
        var serverToken = Environment.GetEnvironmentVariable(ServerTokenSetting);
        Uri address;
        // When a URL is given it takes precedence, and the port setting is then ignored entirely.
        if (serverUrl is not null)
        {
            try { address = ParseAddress(serverUrl); }
            catch (ArgumentException exception) { throw new ArgumentException($"Skontroluj {ServerUrlSetting}. {exception.Message}"); }
        }
        else
        {
            var port = 11_434;
            if (Environment.GetEnvironmentVariable(LocalPortSetting) is { } portValue &&
                (!int.TryParse(portValue, out port) || port is < 1 or > 65_535))
                throw new ArgumentException($"{LocalPortSetting} musí byť číslo portu od 1 do 65535.");
            address = LocalAddress(port);
        }
        // The token is checked against the final address. A token given without a URL therefore
        // always fails, because the local address is plain HTTP.
        try { ValidateToken(address, serverToken); }
        catch (ArgumentException exception) { throw new ArgumentException($"Skontroluj {ServerTokenSetting}. {exception.Message}"); }
        return new OllamaConnection(address.IsLoopback ? "local" : "office", address, serverToken);
    }

    internal static OllamaConnection Local(int port = 11_434)
    {
        if (port is < 1 or > 65_535)
            throw new ArgumentOutOfRangeException(nameof(port), "Port musí byť od 1 do 65535.");
        return new("local", LocalAddress(port));
    }

    static Uri LocalAddress(int port) =>
        new UriBuilder(Uri.UriSchemeHttp, "127.0.0.1", port).Uri;

    internal static OllamaConnection Office(string url, string token)
    {
        // Trimming the trailing dot also catches "localhost." as a host.
        var address = ParseAddress(url);
        // Loopback HTTP patrí lokálnej Ollame; v kancelársky režim by inak prihlasovací token cestoval zle zabezpečeným spojením.
        if (address.Scheme != Uri.UriSchemeHttps || address.IsLoopback ||
            address.IdnHost.TrimEnd('.').Equals("localhost", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Zadaj HTTPS adresu kancelárskeho servera.", nameof(url));
        ValidateToken(address, token);
        return new("office", address, token);
    }

    internal static OllamaConnection Disabled() => new("disabled", null);

    /// <summary>
    /// Throws for a disabled connection. A caller-supplied transport is used unchanged, so the
    /// no-redirect, no-proxy and no-cookie settings apply only to the default handler.
    /// </summary>
    internal HttpClient CreateClient(TimeSpan? timeout = null, HttpMessageHandler? transport = null)
    {
        var address = Address ?? throw new InvalidOperationException("Ollama je v nastaveniach vypnutá.");
        transport ??= new SocketsHttpHandler
        {
            // Autorizácia sa nesmie po presmerovaní preniesť; redirect by musel byť tiež vopred LAN/VPN a pilotom potvrdená cieľová adresa.
            AllowAutoRedirect = false,
            UseProxy = false,
            UseCookies = false
        };
        // The mode decides only which service name appears in TransportHandler's error messages.
        var client = new HttpClient(new TransportHandler(Mode == "office", transport)) { BaseAddress = address };
        // Generácia štruktúrovaného výstupu môže trvať minúty; vypršaný čas nesmie nechať agenta visieť.
        client.Timeout = timeout ?? TimeSpan.FromMinutes(30);
        if (token is not null)
            client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return client;
    }

    static Uri ParseAddress(string url)
    {
        // Rejects non-HTTP(S) schemes, host types other than IPv4, IPv6 or DNS names, any '@'
        // (user info), and input that does not literally begin with the scheme and "://".
        if (!Uri.TryCreate(url, UriKind.Absolute, out var address) ||
            !address.IsWellFormedOriginalString() ||
            address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps ||
            address.HostNameType is not (UriHostNameType.IPv4 or UriHostNameType.IPv6 or UriHostNameType.Dns) ||
            address.Port <= 0 ||
            url.Contains('@') || !url.StartsWith(address.Scheme + "://", StringComparison.OrdinalIgnoreCase))
            throw InvalidAddress();
        // Aspoň jedno lomítko formálne zdôrazní, že ide o celý endpoint, no v základnej URL odmietame cestu a vnútené parametre.
        var pathStart = url.IndexOfAny(['/', '?', '#'], address.Scheme.Length + 3);
        if (pathStart >= 0 && (pathStart != url.Length - 1 || url[pathStart] != '/'))
            throw InvalidAddress();
        // The trailing dot is trimmed so that "ollama.com." matches the cloud check as well.
        var host = address.IdnHost.TrimEnd('.');
        // Ollama Cloud nemá kód ani tokeny úradu; odmietnuť ho musí aj priame zadanie adresy v pilotovej verzii.
        if (host.Equals("ollama.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".ollama.com", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Adresa musí odkazovať na vlastnú Ollamu v kancelárii.", nameof(url));
        return address;
    }

    static ArgumentException InvalidAddress() =>
        new("Zadaj adresu Ollamy bez cesty, parametrov a prihlasovacích údajov.");

    static void ValidateToken(Uri address, string? token)
    {
        // A null token is always accepted. Otherwise the address must be HTTPS and the token 1 to
        // 4096 characters of letters, digits and ._~+/- followed by optional '=' padding. "abc="
        // passes, while "a b" and "==" fail.
        if (token is not null && (address.Scheme != Uri.UriSchemeHttps || token.Length is < 1 or > 4096 ||
            !Regex.IsMatch(token, @"\A[A-Za-z0-9._~+/\-]+=*\z")))
            throw new ArgumentException("Prístupové poverenie musí byť platný " +
                "bearer token a vyžaduje HTTPS.", nameof(token));
    }

    sealed class TransportHandler(bool server, HttpMessageHandler transport) : DelegatingHandler(transport)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var service = server ? "Kancelárska Ollama" : "Lokálna Ollama";
            HttpResponseMessage response;
            // Only HttpRequestException is rewrapped, keeping its HttpRequestError but not the
            // original message or inner exception; cancellation and timeout exceptions pass
            // through unchanged.
            try { response = await base.SendAsync(request, ct); }
            catch (HttpRequestException exception)
            {
                throw new HttpRequestException(exception.HttpRequestError,
                    service + " nie je dostupná. Over pripojenie a stav služby.");
            }
            if (response.IsSuccessStatusCode)
                return response;
            // A failed response is disposed before the throw, so callers never receive it. 401 and
            // 403 give the access message; any other status, such as 500, gives "(HTTP 500)" and
            // sets StatusCode on the exception.
            using (response)
            {
                var unauthorized = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
                throw new HttpRequestException(unauthorized
                    ? service + " odmietla prístup. Over nastavenie oprávnení k službe."
                    : $"{service} odmietla požiadavku (HTTP {(int)response.StatusCode}).",
                    null, response.StatusCode);
            }
        }
    }
}

/// <summary>
/// Test defaults to null, so a diagnostic can be built without a test result.
/// </summary>
internal sealed record OllamaDiagnostic(
    string Code,
    string? Version,
    bool Running,
    int? ModelCount,
    IReadOnlyList<string> Models,
    OllamaTestResult? Test = null);

internal sealed record OllamaTestResult(string Model, long ElapsedMs, int? ContextTokens, string Processor);
