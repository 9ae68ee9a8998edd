/*
 * Issues random 32-byte tokens, stores each entry under the hex SHA-256 of its token, and resolves
 * or revokes a token by hashing the presented value again. All dictionary access runs under one
 * lock. Expiry is measured with the injected TimeProvider's timestamps, so tests can supply their
 * own clock. Expired entries are removed lazily: all of them when a token is issued, and only the
 * looked-up one when a token is resolved.
 */
using System.Security.Cryptography;
using System.Text;

namespace Torveto.Local.Identity;

/// <summary>
/// Process-local bearer tokens store only a SHA-256 verifier, the user and an expiry.
/// The raw token is returned once and never reconstructed.
/// </summary>
public sealed class SessionRegistry
{
    private readonly TimeProvider clock;
    private readonly TimeSpan maximumLifetime;
    private readonly int capacity;
    private readonly object gate = new();
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);

    public SessionRegistry(TimeSpan maximumLifetime, int capacity, TimeProvider? clock = null)
    {
        if (maximumLifetime <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(maximumLifetime));
        // Capacity limits the number of live entries; once it is reached, Issue throws rather than
        // evicting a session.
        if (capacity is < 1 or > 100_000) throw new ArgumentOutOfRangeException(nameof(capacity));
        this.maximumLifetime = maximumLifetime;
        this.capacity = capacity;
        this.clock = clock ?? TimeProvider.System;
    }

    public string Issue(Guid authenticatedUserId, TimeSpan lifetime)
    {
        if (authenticatedUserId == Guid.Empty) throw new ArgumentException("An authenticated user ID is required.", nameof(authenticatedUserId));
        if (lifetime <= TimeSpan.Zero || lifetime > maximumLifetime)
            throw new ArgumentOutOfRangeException(nameof(lifetime));

        lock (gate)
        {
            var now = clock.GetTimestamp();
            // Pruning runs before the capacity check, so a registry full of stale sessions can
            // still accept a new one.
            foreach (var expired in entries.Where(pair => Expired(pair.Value, now)).Select(pair => pair.Key).ToArray())
                entries.Remove(expired);

            if (entries.Count >= capacity)
                throw new InvalidOperationException("Session capacity exceeded.");

            string token;
            string verifier;
            // Retries if a new verifier already exists, so the Add call below cannot fail on a
            // duplicate key.
            do
            {
                // 32 random bytes encode to 44 Base64 characters with one '=' pad; Encode strips
                // the pad and makes the URL-safe swaps, giving the 43 characters ValidToken
                // expects.
                token = Encode(RandomNumberGenerator.GetBytes(32));
                verifier = Hash(token);
            }
            while (entries.ContainsKey(verifier));

            entries.Add(verifier, new Entry(authenticatedUserId, now, lifetime));
            return token;
        }
    }

    public Guid? Resolve(string token)
    {
        if (!ValidToken(token)) return null;
        lock (gate)
        {
            var verifier = Hash(token);
            if (!entries.TryGetValue(verifier, out var entry)) return null;
            if (Expired(entry, clock.GetTimestamp()))
            {
                entries.Remove(verifier);
                return null;
            }

            return entry.UserId;
        }
    }

    public void Revoke(string token)
    {
        if (!ValidToken(token)) return;
        lock (gate)
            entries.Remove(Hash(token));
    }

    public void RevokeUser(Guid userId)
    {
        if (userId == Guid.Empty) return;
        lock (gate)
            foreach (var revoked in entries.Where(pair => pair.Value.UserId == userId).Select(pair => pair.Key).ToArray())
                entries.Remove(revoked);
    }

    private bool Expired(Entry entry, long now)
    {
        var elapsed = clock.GetElapsedTime(entry.Started, now);
        // A negative elapsed time, meaning a start stamp later than now, also counts as expired.
        // The expiry bound is inclusive, e.g. a 30-minute session stops resolving at exactly
        // 30:00.
        return elapsed < TimeSpan.Zero || elapsed >= entry.Lifetime;
    }

    private static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(token)));

    private static string Encode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static bool ValidToken(string? token)
    {
        // Only 43 URL-safe Base64 characters pass, which also keeps the ASCII encoding in Hash
        // lossless.
        if (token is null || token.Length != 43 || token.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')))
            return false;
        try
        {
            // Restores the standard alphabet and the single pad, then re-encodes; the round trip
            // rejects strings whose last character has nonzero unused bits, so each 32-byte value
            // has one accepted spelling.
            var bytes = Convert.FromBase64String(token.Replace('-', '+').Replace('_', '/') + "=");
            return bytes.Length == 32 && Encode(bytes) == token;
        }
        catch (FormatException) { return false; }
    }

    private sealed record Entry(Guid UserId, long Started, TimeSpan Lifetime);
}
