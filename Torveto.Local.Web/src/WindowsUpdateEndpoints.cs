/*
 * Serves update status, check and install under one route group gated by a process-owner
 * predicate. Install maps the service's conflict and download failures to 409 and 502 responses.
 * When the install call returns normally, it writes a 202 with the requested version and then
 * stops the host.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;

/// <summary>In-app update endpoints. Process owner requests only.</summary>
internal static class WindowsUpdateEndpoints
{
  internal static void Map(WebApplication app, Func<HttpContext, bool> isProcessOwner)
  {
    var group = app.MapGroup("/api/windows/updates");
    // Requests failing the predicate throw instead of returning a result, so no endpoint in the
    // group runs for them.
    group.AddEndpointFilter((context, next) => isProcessOwner(context.HttpContext) ? next(context) : throw new UnauthorizedAccessException());

    group.MapGet("", (WindowsUpdateService updates) => updates.GetStatus());

    group.MapPost("/check", (WindowsUpdateService updates, CancellationToken ct) => updates.CheckAsync(ct));

    group.MapPost("/install", async (InstallRequest request, HttpContext context, WindowsUpdateService updates) =>
    {
      try
      {
        await updates.InstallAsync(request.Version, context.RequestAborted);
      }
      catch (WindowsUpdateConflictException ex)
      {
        await Results.Conflict(new { error = ex.Message }).ExecuteAsync(context);
        return;
      }
      catch (WindowsUpdateDownloadException)
      {
        // The message is fixed text, so download, verification and launch failures all look the
        // same to the client.
        await Results.Json(new { error = "Inštalátor sa nepodarilo stiahnuť, overiť alebo spustiť. Skús to znova." }, statusCode: StatusCodes.Status502BadGateway).ExecuteAsync(context);
        return;
      }

      // Reached only when InstallAsync returned; any other exception propagates and leaves the app
      // running.
      try
      {
        await Results.Accepted(value: new { version = request.Version }).ExecuteAsync(context);
      }
      finally
      {
        // In finally, so the host stops even if writing the 202 fails, for example when the client
        // has disconnected.
        app.Lifetime.StopApplication();
      }
    });
  }

  private sealed record InstallRequest(string Version);
}
