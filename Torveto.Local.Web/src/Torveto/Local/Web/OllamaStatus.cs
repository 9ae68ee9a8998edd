/*
 * Builds the status payload for the local model runtime: the connection mode, whether the
 * executable is found, what the diagnostics report and whether the profile is locked. A null
 * connection is carried through as invalid configuration, with defaults in place of diagnostic
 * values.
 */
using Microsoft.Extensions.Primitives;

namespace Torveto.Local.Web;

internal static class OllamaStatus
{
    internal static OllamaConnection ReadEnvironment()
    {
        // An invalid environment configuration becomes null, which ReadAsync reports as
        // invalid_configuration.
        try { return OllamaConnection.ReadEnvironment(); }
        catch (ArgumentException) { return null; }
    }

    internal static async Task<object> ReadAsync(
        WindowsOllamaSettings.Snapshot snapshot, bool canEdit,
        string defaultModel, string model, CancellationToken ct)
    {
        var connection = snapshot.Connection;
        var officeServer = connection?.Mode == "office";
        // The executable is only looked for in local or disabled mode. For a remote mode,
        // installed is false.
        var installed = connection?.Mode is "local" or "disabled" && ExecutableAvailable();
        var diagnostic = connection is null ? null
            : await OllamaDiagnostics.CheckAsync(connection, installed, model, ct);
        return new
        {
            installed,
            canManageInstallation = canEdit
                && WindowsOllamaInstallation.AllowsManagement(snapshot),
            wingetAvailable = WindowsOllamaInstallation.WinGetAvailable,
            officeServer,
            running = diagnostic?.Running ?? false,
            modelCount = diagnostic?.ModelCount,
            models = diagnostic?.Models,
            invalidConfiguration = connection is null,
            defaultModel,
            profile = Profile(snapshot, canEdit),
            diagnostic = new
            {
                code = diagnostic?.Code ?? "invalid_configuration",
                version = diagnostic?.Version,
                test = diagnostic?.Test
            }
        };
    }

    /// <summary>
    /// The settings snapshot as the page reads it; the connection's own members are internal and
    /// would serialize empty.
    /// </summary>
    internal static object Profile(WindowsOllamaSettings.Snapshot snapshot, bool canEdit) => new
    {
        mode = snapshot.Connection?.Mode ?? "local",
        url = snapshot.Connection?.Address?.AbsoluteUri,
        locked = snapshot.Managed || !canEdit,
        revision = snapshot.Revision,
        hasToken = snapshot.Connection?.HasToken ?? false
    };

    internal static long? RequestedRevision(HttpContext context)
    {
        // A missing header means no revision was requested. A repeated header, a sign, whitespace
        // or non-digit text throws instead, e.g. "-1" or " 5".
        if (!context.Request.Headers.TryGetValue("X-Torveto-Ollama-Revision", out StringValues values))
            return null;
        if (values.Count != 1 || !long.TryParse(values[0], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var revision) || revision < 0)
            throw new ArgumentException("Neplatná verzia pripojenia k Ollame.");
        return revision;
    }

    internal static bool ExecutableAvailable()
    {
        if (!OperatingSystem.IsWindows()) return false;

        var paths = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Ollama"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Ollama")
        };
        // Each PATH entry is searched after the fixed install folders, with whitespace and
        // surrounding quotes removed, e.g. "\"C:\\Tools\"" is checked as C:\Tools.
        paths.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        return paths.Any(path => !string.IsNullOrWhiteSpace(path)
            && File.Exists(Path.Combine(path.Trim().Trim('"'), "ollama.exe")));
    }
}
