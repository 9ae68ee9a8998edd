/*
 * Opens a folder in Windows Explorer for the signed-in user. Off Windows there is no Explorer and
 * the call throws PlatformNotSupportedException.
 */
using System.Diagnostics;

namespace Torveto.Local.Web;

/// <summary>
/// Starts explorer.exe on a folder.
/// </summary>
internal static class WindowsExplorer
{
    /// <summary>
    /// Starts Explorer on `folder` and returns once it was started; a start that yields no process
    /// is an InvalidOperationException.
    /// </summary>
    public static Task OpenAsync(string folder, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Prieskumník je dostupný len vo Windows.");
        cancellationToken.ThrowIfCancellationRequested();
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
        {
            UseShellExecute = false
        };
        start.ArgumentList.Add(Path.GetFullPath(folder));
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("Prieskumník sa nepodarilo spustiť.");
        return Task.CompletedTask;
    }
}
