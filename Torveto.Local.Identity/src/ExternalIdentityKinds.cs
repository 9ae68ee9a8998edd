/*
 * Holds a versioned issuer URN marking external identities taken from Windows SIDs.
 */
namespace Torveto.Local.Identity;

/// <summary>Issuer selectors for external identities.</summary>
public static class ExternalIdentityKinds
{
    public const string WindowsSidIssuer = "urn:torveto-local:windows-sid:v1";
}
