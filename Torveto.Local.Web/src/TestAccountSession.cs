/*
 * Runs one desktop sign-in at a time and holds the resulting account state behind a single lock.
 * StartAsync loads the trusted public key, opens a browser pairing and returns its login URL, then
 * hands the pairing to CompleteAsync in the background. CompleteAsync polls for approval, resolves
 * the identity, verifies the issued entitlement against the key and loads the profile. A
 * generation counter shared by Finish and Logout makes any late result from a replaced or
 * cancelled attempt a no-op, so only the newest attempt can set the state.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Torveto.Local.Licensing;
using Torveto.Local.Online;

/// <summary>Account state served from the loopback boundary.</summary>
/// <param name="State">Coarse login state rendered by the UI.</param>
/// <param name="Message">Human status message.</param>
/// <param name="DisplayName">Torveto account display name.</param>
/// <param name="Email">Torveto account email.</param>
/// <param name="Plan">Official effective plan reported by BE.</param>
/// <param name="ValidUntilUtc">Entitlement expiry verified locally.</param>
/// <param name="SubscriptionValidUntilUtc">Subscription expiry reported by BE.</param>
internal sealed record AccountView(string State, string Message, string? DisplayName = null, string? Email = null, string? Plan = null, DateTimeOffset? ValidUntilUtc = null, DateTimeOffset? SubscriptionValidUntilUtc = null);

/// <summary>Owns one desktop login and exposes only already-verified account state.</summary>
internal sealed class TestAccountSession : IDisposable
{
    /// <summary>
    /// Used both to resolve the identity and as the issuer the verified entitlement must name.
    /// </summary>
    internal const string Issuer = "https://account.example";
    private readonly object gate = new();
    private AccountView state = new("signed_out", "Nie si prihlásený.");
    /// <summary>
    /// Non-null exactly while an attempt is in progress; its three-minute timeout bounds both the
    /// start and the polling.
    /// </summary>
    private CancellationTokenSource? active;
    /// <summary>
    /// Raised by each StartAsync and Logout; Finish writes only when its captured value still
    /// matches.
    /// </summary>
    private long generation;
    private SupportLogin? supportLogin;

    internal sealed class SupportLogin
    {
        private readonly string proof;
        private readonly DateTimeOffset? expiresUtc;

        public SupportLogin(string installation, SupportFeedbackEndpoints.Account account, string proof, DateTimeOffset? expiresUtc)
        {
            Installation = installation; Account = account; this.proof = proof; this.expiresUtc = expiresUtc;
        }

        internal string Installation { get; }
        internal SupportFeedbackEndpoints.Account Account { get; }
        /// <summary>
        /// Returns the proof only while an expiry is set and still in the future; a null expiry
        /// means no proof is ever returned.
        /// </summary>
        internal string? CurrentProof => expiresUtc is { } expiry && expiry > DateTimeOffset.UtcNow ? proof : null;
    }

    internal SupportLogin? SupportAccount()
    {
        lock (gate)
        {
            // Going through Snapshot applies the expiry check first, so an expired subscription
            // hides the support login; Monitor locks are re-entrant, so taking gate twice is
            // allowed.
            return Snapshot().State == "signed_in" ? supportLogin : null;
        }
    }

    /// <summary>Returns the current state, clearing an already-expired subscription.</summary>
    public AccountView Snapshot()
    {
        lock (gate)
        {
            // Expiry is applied lazily on read, using the locally verified ValidUntilUtc rather
            // than the subscription date reported by BE.
            if (state.State == "signed_in" && state.ValidUntilUtc is { } validUntil && validUntil <= DateTimeOffset.UtcNow)
            {
                state = new AccountView("signed_out", "Platnosť predplatného uplynula.");
            }

            return state;
        }
    }

    /// <summary>Starts pairing, opens BE only as the issuer, and verifies the signed result locally.</summary>
    public async Task<object> StartAsync(CancellationToken ct)
    {
        long current;
        CancellationTokenSource pending;
        lock (gate)
        {
            // A second start is refused while one is pending; Logout or Finish clears active to
            // allow the next one.
            if (active is not null) throw new InvalidOperationException("Prihlasovanie už prebieha.");
            // The new generation makes any Finish from an older attempt a no-op.
            current = ++generation;
            supportLogin = null;
            active = pending = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            state = new AccountView("pending", "Potvrď prihlásenie v prehliadači.");
        }

        // Tells the catch below whether the failure came from loading the key or from pairing,
        // which picks the message shown.
        var loadingKey = true;
        try
        {
            // 0.1.22 validates one complete trusted public-key input before the single BE pairing attempt starts.
            var keys = await ReadKeysAsync(ct);
            loadingKey = false;
            // The start is cancelled either by the caller or by the three-minute attempt timeout,
            // whichever fires first.
            using var composite = CancellationTokenSource.CreateLinkedTokenSource(ct, pending.Token);
            var pairing = new LegacyDesktopPairingClient();
            LegacyDesktopPairingAttempt attempt;
            try
            {
                attempt = await pairing.StartAsync(composite.Token);
            }
            catch
            {
                // Ownership has not yet passed to CompleteAsync here, so the pairing client is
                // disposed on this path.
                pairing.Dispose();
                throw;
            }
            lock (gate)
            {
                // A Logout while StartAsync was awaiting makes this attempt stale, so it is
                // abandoned instead of started.
                if (current != generation)
                {
                    pairing.Dispose();
                    throw new OperationCanceledException();
                }
                // Launched without awaiting, inside the lock so a Logout cannot slip between the
                // generation check and the launch; CompleteAsync now owns and disposes the pairing
                // client.
                _ = CompleteAsync(current, pending, pairing, attempt, keys);
            }
            return new { loginUrl = attempt.LoginUri.AbsoluteUri };
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or CryptographicException or HttpRequestException or InvalidOperationException or OperationCanceledException)
        {
            // A cancellation is reported through PairingStartError even while the key is loading,
            // so it gets the cancel message rather than the key-path hint.
            var message = loadingKey && ex is not OperationCanceledException
                ? "Nepodarilo sa načítať verejný licenčný kľúč. Skontroluj TORVETO_LOCAL_PUBLIC_KEY_PATH."
                : PairingStartError(ex);
            // This moves the state to error and releases active before the same message is
            // rethrown to the caller.
            Finish(current, new AccountView("error", message));
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>Keeps every rejected pairing-start reason on localized desktop copy.</summary>
    /// <param name="error">Exception that made the start attempt fail.</param>
    /// <returns>Localized non-secret explanation for the waiting login panel.</returns>
    internal static string PairingStartError(Exception error) => error switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed } =>
            "Testovací Torveto BE nemá dostupnú cestu na spustenie párovania. Skontroluj nasadenú verziu.",
        HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests } =>
            "Testovací Torveto BE dočasne obmedzil prihlásenia (HTTP 429). Skús to o chvíľu.",
        HttpRequestException { StatusCode: { } code } =>
            (int)code >= 500
                ? $"Testovací Torveto BE je nedostupný (HTTP {(int)code}). Skontroluj jeho stav alebo to skús neskôr."
                : $"Testovací Torveto BE odmietol spustenie párovania (HTTP {(int)code}).",
        InvalidDataException =>
            "Testovací Torveto BE vrátil neplatnú odpoveď párovania.",
        OperationCanceledException =>
            "Spustenie prihlásenia sa zrušilo alebo vypršal čas.",
        _ =>
            "Nepodarilo sa spojiť s testovacím Torveto BE. Skontroluj pripojenie k account.example."
    };

    private async Task CompleteAsync(long current, CancellationTokenSource pending, LegacyDesktopPairingClient pairing, LegacyDesktopPairingAttempt attempt, IReadOnlyDictionary<string, string> keys)
    {
        try
        {
            // Disposes the pairing client on every exit path, including early returns and caught
            // exceptions.
            using var _ = pairing;
            LegacyDesktopPairingResult poll;
            do
            {
                poll = await pairing.PollAsync(attempt, pending.Token);
                // Polling waits 2.5 s between tries, so the three-minute timeout allows about 72
                // polls before cancellation ends the loop.
                if (poll.Status == LegacyDesktopPairingStatus.Pending)
                    await Task.Delay(2500, pending.Token);
            }
            while (poll.Status == LegacyDesktopPairingStatus.Pending);
            // Any final status other than Approved, or an approval without a token, is reported as
            // a timeout.
            if (poll.Status != LegacyDesktopPairingStatus.Confirmed || string.IsNullOrEmpty(poll.AccessToken))
            {
                Finish(current, new AccountView("error", "Čas na prihlásenie vypršal. Skús to znova."));
                return;
            }
            using var online = new OnlineEntitlementClient(new Uri("https://account.example/"), TimeSpan.FromSeconds(30));
            var identity = await online.ResolveIdentityAsync(poll.AccessToken, Issuer, pending.Token);
            if (identity.Status != TorvetoIdentityStatus.Resolved || identity.Subject is null)
            {
                Finish(current, new AccountView("error", "Server nepotvrdil účet. Skontroluj nastavenie testovacieho párovania."));
                return;
            }
            // The entitlement must match this issuer, the resolved subject, the product and this
            // pairing's installation.
            var expected = new ExpectedEntitlement(Issuer, identity.Subject, "TorvetoLocal", attempt.Installation);
            var clock = new MemoryCheckpoint();
            var result = await online.IssueAsync(poll.AccessToken, expected, keys, clock, pending.Token);
            // An empty checkpoint means no trusted time was recorded, so the result is rejected
            // even when the status is Verified.
            if (result.Status != OnlineEntitlementStatus.Verified || clock.Last is null)
            {
                Finish(current, new AccountView("error", $"Overenie predplatného neprešlo ({result.Status}). Skontroluj plán a licenčný kľúč."));
                return;
            }
            // Re-evaluates the entitlement locally, using the single recorded checkpoint for every
            // slot of the time evidence.
            var verified = EntitlementVerifier.Evaluate(result.Entitlement!, keys, expected, new TimeEvidence(clock.Last.Value, null, clock.Last.Value));
            var profile = await online.ReadProfileAsync(poll.AccessToken, expected, pending.Token);
            // Sign-in succeeds only if the subject is a non-empty GUID, local verification passed,
            // the profile resolved, and the profile's subscription expiry equals the signed
            // claim's.
            if (!Guid.TryParse(identity.Subject, out var torvetoAccountId) || torvetoAccountId == Guid.Empty || !verified.IsValid || verified.Claims is null || profile.Status != TorvetoIdentityStatus.Resolved || profile.ValidUntilUtc != verified.Claims.SubscriptionValidUntilUtc)
            {
                Finish(current, new AccountView("error", "Údaje účtu sa nepodarilo načítať. Skontroluj, či je na BE nasadený aktuálny Program.cs."));
                return;
            }
            // ValidUntilUtc comes from the signed claims and drives expiry in Snapshot; the
            // subscription date shown comes from the profile.
            Finish(current, new AccountView("signed_in", "Prihlásený účet", profile.DisplayName, profile.Email, profile.Plan, verified.Claims.ValidUntilUtc, profile.ValidUntilUtc), new SupportLogin(attempt.Installation, new SupportFeedbackEndpoints.Account(torvetoAccountId, profile.DisplayName, profile.Email, profile.Plan, profile.ValidUntilUtc, DateTimeOffset.UtcNow), poll.AccessToken, poll.ExpiresUtc));
        }
        catch (OperationCanceledException)
        {
            Finish(current, new AccountView("error", "Čas na prihlásenie vypršal. Skús to znova."));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or CryptographicException or HttpRequestException or InvalidOperationException)
        {
            Finish(current, new AccountView("error", "Prihlásenie sa nepodarilo dokončiť. Skontroluj pripojenie a nastavenie BE."));
        }
    }

    private static async Task<IReadOnlyDictionary<string, string>> ReadKeysAsync(CancellationToken ct)
    {
        // Each environment variable, when set, overrides its built-in fallback.
        var path = Environment.GetEnvironmentVariable("TORVETO_LOCAL_PUBLIC_KEY_PATH") ?? @"C:\PROJECT\_key\torveto-local-test-public.pem";
        var keyId = Environment.GetEnvironmentVariable("TORVETO_LOCAL_KEY_ID") ?? "torveto-local-test-2026-11";
        var info = new FileInfo(path);
        // The file must hold between 1 and 32768 bytes; this InvalidDataException surfaces as the
        // key-load message because loadingKey is still true.
        if (!info.Exists || info.Length <= 0 || info.Length > 32 * 1024 || string.IsNullOrWhiteSpace(keyId)) throw new InvalidDataException();
        var pem = await File.ReadAllTextAsync(path, ct);
        // Any PEM text containing a private key block is rejected outright.
        if (pem.Contains("PRIVATE KEY", StringComparison.Ordinal)) throw new InvalidDataException();
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        // Only RSA keys from 2048 to 16384 bits are accepted; ImportFromPem throws for input that
        // is not a readable key.
        if (rsa.KeySize is < 2048 or > 16384) throw new InvalidDataException();
        // Returns the single key id mapped to its PEM text, looked up with ordinal comparison.
        return new Dictionary<string, string>(StringComparer.Ordinal) { [keyId] = pem };
    }

    private void Finish(long current, AccountView next, SupportLogin? login = null)
    {
        lock (gate)
        {
            // Results from a replaced or logged-out attempt are dropped here, leaving the newer
            // state untouched.
            if (current != generation) return;
            supportLogin = login;
            state = next;
            active?.Dispose();
            active = null;
        }
    }

    /// <summary>Cancels any pending login and clears the cached state without touching BE or WP.</summary>
    public void Logout()
    {
        lock (gate)
        {
            // Bumping the generation turns any in-flight Finish into a no-op, so cancelled polling
            // cannot overwrite signed_out.
            generation++;
            // Cancelling the token ends polling or the start with OperationCanceledException.
            active?.Cancel();
            active?.Dispose();
            active = null;
            supportLogin = null;
            state = new AccountView("signed_out", "Nie si prihlásený.");
        }
    }

    public void Dispose() => Logout();

    private sealed class MemoryCheckpoint : IClockCheckpoint
    {
        public DateTimeOffset? Last { get; private set; }
        public DateTimeOffset? Read() => Last;

        public void Advance(DateTimeOffset time)
        {
            // Time may only move forward; a value earlier than the last recorded one throws, and
            // Last stays null until the first Advance.
            if (Last is { } previous && time < previous) throw new InvalidOperationException();
            Last = time;
        }
    }
}
