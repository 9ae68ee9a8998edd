/*
 * Maps a device list route and a revoke route onto one handler. The list route passes null as the
 * device id, while revoke passes the id taken from the route. A segment that is not a GUID matches
 * neither.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Torveto.Local.Access;

namespace Torveto.Local.Web;

internal static class CloudDeviceEndpoints
{
    internal static void Map(
        IEndpointRouteBuilder routes,
        Func<HttpContext, Guid?, Task<IResult>> manage)
    {
        routes.MapGet("/api/windows/cloud-devices", (Delegate)((HttpContext ctx) => manage(ctx, null)));
        routes.MapPost(
            "/api/windows/cloud-devices/{deviceId:guid}/revoke",
            (HttpContext ctx, Guid deviceId) => manage(ctx, deviceId));
    }
}
