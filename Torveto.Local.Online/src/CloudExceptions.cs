/*
 * The two refusals a cloud service gives: the session or proof is not accepted (HTTP 401), or the
 * account may not use the service (HTTP 403). Callers drop the session on the first and only
 * report the second.
 */
namespace Torveto.Local.Online;

/// <summary>The cloud did not accept the session or proof (HTTP 401, or a token refused locally).</summary>
public sealed class CloudAccessException : UnauthorizedAccessException
{
    public CloudAccessException() : base("Cloudové prihlásenie vypršalo alebo nie je platné.") { }
}

/// <summary>The account is known but may not use this cloud service (HTTP 403).</summary>
public sealed class CloudPermissionException : UnauthorizedAccessException
{
    public CloudPermissionException() : base("Účet nemá povolený prístup k tejto cloudovej službe.") { }
}
