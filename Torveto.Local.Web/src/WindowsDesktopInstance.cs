/*
 * Gives each Windows user one running instance per port and directory through a named event, and
 * opens the local page in the default browser.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

[SupportedOSPlatform("windows")]
internal static class WindowsDesktopInstance
{
    public static EventWaitHandle OpenReadySignal(string directory, int port, out bool firstInstance)
    {
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value ?? throw new InvalidOperationException("Windows účet sa nepodarilo zistiť.");
        // Hashing the SID, port and upper-cased directory gives a fixed-length hex name, and paths
        // differing only in case map to the same event.
        var material = $"{sid}\n{port}\n{directory.ToUpperInvariant()}";
        var scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        // The Local\ prefix keeps the event in the current session; firstInstance is true only if
        // this call created it, and the event starts unsignaled.
        return new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\TorvetoAILocal-" + scope, out firstInstance);
    }

    /// <summary>
    /// Held while the ready event is set or reset, so a start and a stop never interleave.
    /// </summary>
    public static readonly object SignalLock = new();

    /// <summary>
    /// Name of the event a stopping server sets, scoped to the current Windows user's session.
    /// </summary>
    public static string End
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            var sid = identity.User?.Value ?? throw new InvalidOperationException("Windows účet sa nepodarilo zistiť.");
            return "Local\\TorvetoAILocal-End-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sid)));
        }
    }

    /// <summary>
    /// The end event when some process already created it; otherwise null.
    /// </summary>
    public static EventWaitHandle? EndReadySignal() =>
        EventWaitHandle.TryOpenExisting(End, out var existing) ? existing : null;

    public static void OpenBrowser(int port)
    {
        var url = $"http://localhost:{port}/";
        // Shell execution opens the URL with its registered handler; if that fails, the URL is
        // printed instead.
        try { using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        { Console.WriteLine("Otvorte Torveto AI Local v prehliadači na " + url + "."); }
    }
}
