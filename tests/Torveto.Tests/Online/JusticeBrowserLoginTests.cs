/*
 * Browser sign-in through Debian's chromium: a loopback page fetches /token, the browser is driven
 * over its DevTools pipe, and the credentials come from the token answer the page received.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Torveto.Local.Online;

namespace Torveto.Tests.Online;

/// <summary>
/// Serves a two-route page on a free loopback port from an HttpListener loop that runs beside the
/// test. JusticeBrowserLogin then opens that page in chromium with a fresh profile directory and a
/// 90-second limit. The test passes only if the returned access token is the one the /token route
/// served. The finally block stops the listener, which ends the loop, and then removes the profile.
/// </summary>
public sealed class JusticeBrowserLoginTests
{
    private const string Chromium = "/usr/bin/chromium";

    [Fact]
    public async Task SignInReadsTheTokenThePageReceived()
    {
        // Fails at once with an install hint when chromium is absent, instead of running into the
        // timeout.
        Assert.True(File.Exists(Chromium), "Debian's chromium is needed (apt-get install chromium).");
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Stopping the listener makes GetContextAsync throw one of these two exceptions,
                // and that is how the serving loop ends.
                try { context = await listener.GetContextAsync(); }
                catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
                var (type, body) = context.Request.Url!.AbsolutePath switch
                {
                    "/" => ("text/html", "<html><body><script>fetch('/token', { method: 'POST' });</script></body></html>"),
                    "/token" => ("application/json", """{"access_token":"loopback-access","refresh_token":"loopback-refresh","expires_in":300}"""),
                    _ => ("text/plain", "")
                };
                // Unknown paths get an empty body and therefore 404, while the two known routes
                // answer 200.
                context.Response.StatusCode = body.Length == 0 ? 404 : 200;
                context.Response.ContentType = type;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        var profile = Path.Combine(Path.GetTempPath(), "torveto-chromium-" + Guid.NewGuid().ToString("N"));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        try
        {
            var token = await JusticeBrowserLogin.SignInForTestsAsync(Chromium, profile, new Uri($"http://127.0.0.1:{port}/"), timeout.Token);

            Assert.Equal("loopback-access", token);
        }
        finally
        {
            listener.Stop();
            // An IOException while deleting the profile is swallowed, so the assertion's outcome
            // stands.
            try { Directory.Delete(profile, true); } catch (IOException) { }
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read back and released when the
        // listener is disposed on return.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
