/*
 * Decides whether the Ollama installation on this computer may be managed from the page, and
 * whether the Windows package manager (winget) that installs it is present.
 */
using System.IO;

namespace Torveto.Local.Web;

/// <summary>
/// Installation management rules for the local Ollama.
/// </summary>
internal static class WindowsOllamaInstallation
{
    /// <summary>
    /// Only unmanaged settings for a local loopback server without a token, or a disabled
    /// connection, let the page install or remove Ollama.
    /// </summary>
    internal static bool AllowsManagement(WindowsOllamaSettings.Snapshot snapshot) =>
        OperatingSystem.IsWindows()
        && !snapshot.Managed
        && snapshot.Connection is { Mode: "disabled" } or { Mode: "local", Address.IsLoopback: true, HasToken: false };

    /// <summary>
    /// True when winget.exe is in the user's WindowsApps folder; always false off Windows.
    /// </summary>
    internal static bool WinGetAvailable =>
        OperatingSystem.IsWindows() && File.Exists(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "winget.exe"));
}
