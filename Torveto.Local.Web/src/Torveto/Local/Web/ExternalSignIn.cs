/*
 * Carries one request together with the external identity its Windows sign-in resolved to, so
 * the host can look up the signed-in user without reading the request items twice.
 */
using Microsoft.AspNetCore.Http;
using Torveto.Local.Identity;

namespace Torveto.Local.Web;

/// <summary>
/// The request and the external identity (issuer and subject) of its Windows sign-in.
/// </summary>
internal struct ExternalSignIn(HttpContext ctx, ExternalIdentity external)
{
    public HttpContext ctx = ctx;
    public ExternalIdentity external = external;
}
