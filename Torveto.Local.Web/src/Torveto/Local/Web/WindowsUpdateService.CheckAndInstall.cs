/*
 * The check and install steps of the update service: a check reads and verifies the signed release
 * description, an install downloads the installer of the offered release into a fresh staging
 * folder, verifies its size and digest against the signed values and hands it to the launcher.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Torveto.Local.Web;

internal sealed partial class WindowsUpdateService
{
    /// <summary>
    /// Reads the release description; a failed or refused read leaves no release, so the status
    /// becomes "unavailable". The status after the check is returned.
    /// </summary>
    private async Task<WindowsUpdateStatus> CheckCoreAsync(RSAParameters key)
    {
        WindowsUpdateRelease? release = null;
        try { release = await WindowsUpdateFeed.ReadAsync(http, key, lifetime.ApplicationStopping); }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException
            or OperationCanceledException or CryptographicException)
        { log.LogWarning("Kontrola aktualizácie zlyhala: {Error}", ex.Message); }
        lock (gate)
        {
            latest = release;
            checkedAtUtc = DateTimeOffset.UtcNow;
            return Status();
        }
    }

    /// <summary>
    /// Installs the offered release `version`. A missing key or launcher, an install already
    /// running, or a version other than the offered one is a WindowsUpdateConflictException; a
    /// failed download, verification or launch is a WindowsUpdateDownloadException.
    /// </summary>
    internal async Task InstallAsync(string version, CancellationToken ct)
    {
        WindowsUpdateRelease release;
        lock (gate)
        {
            if (publicKey is null || launchInstaller is null)
                throw new WindowsUpdateConflictException("Aktualizácia v tejto inštalácii nie je dostupná.");
            if (installing)
                throw new WindowsUpdateConflictException("Aktualizácia sa už inštaluje.");
            release = NewerRelease() is { } newer && newer.Version == version
                ? newer
                : throw new WindowsUpdateConflictException("Požadovaná verzia už nie je k dispozícii. Skontroluj aktualizácie znova.");
            installing = true;
        }
        var folder = Path.Combine(stagingRoot, StagingPrefix + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(stagingRoot);
            if (new DirectoryInfo(stagingRoot).Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Priečinok aktualizácií nesmie byť presmerovaný.");
            Directory.CreateDirectory(folder);
            var installer = Path.Combine(folder, StagedInstaller);
            await using (var file = new FileStream(installer, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await WindowsUpdateFeed.DownloadInstallerAsync(http, release, file, ct);
            launchInstaller(installer);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or IOException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception or OperationCanceledException)
        {
            lock (gate) installing = false;
            RemoveDownload(folder);
            log.LogWarning("Inštalácia aktualizácie zlyhala: {Error}", ex.Message);
            throw new WindowsUpdateDownloadException();
        }
    }
}
