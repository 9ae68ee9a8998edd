/*
 * Tests of SessionRegistry: issuing, resolving, expiring and revoking bearer tokens on a manual clock.
 */
using Torveto.Local.Identity;

namespace Torveto.Tests.Identity;

public sealed class SessionRegistryTests
{
    /// <summary>A clock the test moves by hand; one timestamp tick is one TimeSpan tick.</summary>
    private sealed class ManualClock : TimeProvider
    {
        /// <summary>
        /// The clock starts at one day, so moving it back by a tick still leaves a positive
        /// timestamp.
        /// </summary>
        public long Now = TimeSpan.FromDays(1).Ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Now;
        public void Advance(TimeSpan by) => Now += by.Ticks;
    }

    private readonly ManualClock clock = new();
    private readonly Guid user = Guid.NewGuid();

    [Fact]
    public void Issued_token_resolves_to_its_user_until_revoked()
    {
        // The registry takes a maximum lifetime, a session limit and the clock.
        var registry = new SessionRegistry(TimeSpan.FromHours(1), 10, clock);
        var token = registry.Issue(user, TimeSpan.FromMinutes(30));
        Assert.Equal(user, registry.Resolve(token));
        registry.Revoke(token);
        Assert.Null(registry.Resolve(token));
    }

    [Fact]
    public void Token_expires_exactly_at_its_lifetime_and_when_the_clock_runs_back()
    {
        var registry = new SessionRegistry(TimeSpan.FromHours(1), 10, clock);
        var token = registry.Issue(user, TimeSpan.FromMinutes(30));
        // One tick before 30 minutes the token still resolves, and at exactly 30 minutes it does
        // not, so expiry is reached at the boundary itself.
        clock.Advance(TimeSpan.FromMinutes(30) - TimeSpan.FromTicks(1));
        Assert.Equal(user, registry.Resolve(token));
        clock.Advance(TimeSpan.FromTicks(1));
        Assert.Null(registry.Resolve(token));

        var back = registry.Issue(user, TimeSpan.FromMinutes(30));
        // Moving the clock one tick before the issue time makes the new token fail to resolve.
        clock.Advance(TimeSpan.FromTicks(-1));
        Assert.Null(registry.Resolve(back));
    }

    [Fact]
    public void Full_registry_refuses_until_stale_sessions_are_pruned()
    {
        // With a limit of 2 sessions, a third Issue throws. Once the first two have expired, Issue
        // succeeds again, so expired sessions no longer count against the limit.
        var registry = new SessionRegistry(TimeSpan.FromHours(1), 2, clock);
        registry.Issue(user, TimeSpan.FromMinutes(1));
        registry.Issue(user, TimeSpan.FromMinutes(1));
        Assert.Throws<InvalidOperationException>(() => registry.Issue(user, TimeSpan.FromMinutes(1)));
        clock.Advance(TimeSpan.FromMinutes(1));
        Assert.Equal(user, registry.Resolve(registry.Issue(user, TimeSpan.FromMinutes(1))));
    }

    [Fact]
    public void RevokeUser_ends_every_session_of_that_user_only()
    {
        var registry = new SessionRegistry(TimeSpan.FromHours(1), 10, clock);
        var other = Guid.NewGuid();
        var first = registry.Issue(user, TimeSpan.FromMinutes(5));
        var second = registry.Issue(user, TimeSpan.FromMinutes(5));
        var kept = registry.Issue(other, TimeSpan.FromMinutes(5));
        // Revoking the user ends both of their tokens and leaves the other user's token working.
        registry.RevokeUser(user);
        Assert.Null(registry.Resolve(first));
        Assert.Null(registry.Resolve(second));
        Assert.Equal(other, registry.Resolve(kept));
    }

    [Fact]
    public void Only_the_issued_spelling_of_a_token_resolves()
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        var registry = new SessionRegistry(TimeSpan.FromHours(1), 10, clock);
        var token = registry.Issue(user, TimeSpan.FromMinutes(5));
        // The last character carries two unused bits; setting one decodes to the same 32 bytes.
        var alias = token[..^1] + alphabet[alphabet.IndexOf(token[^1]) + 1];
        // The altered spelling does not resolve. Null does not resolve either, and revoking null
        // or the alias neither throws nor ends the real session.
        Assert.Null(registry.Resolve(alias));
        Assert.Null(registry.Resolve(null!));
        registry.Revoke(null!);
        registry.Revoke(alias);
        Assert.Equal(user, registry.Resolve(token));
    }

    /// <summary>
    /// Cases: a zero lifetime, 61 minutes against a one-hour maximum, and Guid.Empty as the user.
    /// ThrowsAny also accepts subclasses such as ArgumentOutOfRangeException.
    /// </summary>
    [Theory]
    [InlineData(false, 0)]
    [InlineData(false, 61)]
    [InlineData(true, 1)]
    public void Issue_refuses_an_empty_user_or_a_lifetime_outside_the_maximum(bool emptyUser, int minutes)
    {
        var registry = new SessionRegistry(TimeSpan.FromHours(1), 10, clock);
        Assert.ThrowsAny<ArgumentException>(() => registry.Issue(emptyUser ? Guid.Empty : user, TimeSpan.FromMinutes(minutes)));
    }
}
