/*
 * Lets the Windows user who runs the application choose a folder in the system folder dialog.
 * The dialog runs in a separate PowerShell process on the user's desktop and writes the chosen
 * path to its output; an empty output means the user closed the dialog. Off Windows there is no
 * dialog and the call throws PlatformNotSupportedException.
 */
using System.Diagnostics;

namespace Torveto.Local.Web;

/// <summary>
/// Shows the Windows folder dialog.
/// </summary>
internal static class WindowsFolderPicker
{
    private const string Script =
        "Add-Type -AssemblyName System.Windows.Forms;" +
        "$dialog = New-Object System.Windows.Forms.FolderBrowserDialog;" +
        "$dialog.ShowNewFolderButton = $true;" +
        "if ($dialog.ShowDialog() -eq [System.Windows.Forms.DialogResult]::OK) { [Console]::Out.Write($dialog.SelectedPath) }";

    /// <summary>
    /// The chosen folder, or null when the dialog was closed without a choice. A failed start is
    /// Win32Exception; a dialog process that fails is InvalidOperationException. Cancelling ends
    /// the dialog process.
    /// </summary>
    public static async Task<string?> ChooseAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Výber priečinka je dostupný len vo Windows.");
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-STA", "-Command",
            "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8;" + Script })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("Výber priečinka sa nepodarilo spustiť.");
        try
        {
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            if (process.ExitCode != 0)
                throw new InvalidOperationException("Výber priečinka skončil s chybou.");
            var folder = output.Trim();
            return folder.Length == 0 ? null : folder;
        }
        catch (OperationCanceledException)
        {
            process.Kill(true);
            throw;
        }
    }
}
