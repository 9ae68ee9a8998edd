/*
 * Runs as a hosted background service that, when a public key is configured, removes day-old
 * staging folders and checks for a newer release at startup and every six hours. Manual and
 * automatic checks share one in-flight task under a lock, so concurrent callers await the same
 * work. Status snapshots are built under that same lock from the last check time, the last fetched
 * release and the installing flag. IsInstalled reports whether the process runs from the per-user
 * install folder with its marker file. LaunchInstaller starts an installer that is handed this
 * process's identity.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Torveto.Local.Web;

internal sealed partial class WindowsUpdateService : Microsoft.Extensions.Hosting.BackgroundService
{
    private const string ApplicationFile = "Torveto.Local.Web.exe";
    private const string InstallMarker = ".torveto-local-installed";
    private const string StagingPrefix = "setup-";
    private const string StagedInstaller = "TorvetoAI-Local-Setup.exe";
    private static readonly Version CurrentVersion = typeof(WindowsUpdateService).Assembly.GetName().Version!;
    private static readonly Version InstalledVersion = new Version(CurrentVersion.Major, CurrentVersion.Minor, CurrentVersion.Build);
    private static readonly TimeSpan AutomaticInterval = TimeSpan.FromHours(6);
    private readonly HttpClient http;
    /// <summary>
    /// When null, checks never run and Status reports "disabled".
    /// </summary>
    private readonly RSAParameters? publicKey;
    private readonly Action<string>? launchInstaller;
    private readonly ILogger<WindowsUpdateService> log;
    private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime;
    private readonly string stagingRoot;
    /// <summary>
    /// Serializes pendingCheck and the fields Status reads.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// The in-flight check, reused by callers until it completes.
    /// </summary>
    private Task<WindowsUpdateStatus>? pendingCheck;
    private DateTimeOffset? checkedAtUtc;
    private WindowsUpdateRelease? latest;
    private bool installing;

    public WindowsUpdateService(
        HttpClient http,
        RSAParameters? publicKey,
        string stateDirectory,
        Action<string>? launchInstaller,
        ILogger<WindowsUpdateService> logger,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime)
    {
        this.http = http;
        this.publicKey = publicKey;
        this.launchInstaller = launchInstaller;
        log = logger;
        this.lifetime = lifetime;
        stagingRoot = Path.Combine(stateDirectory, "updates");
    }

    internal static bool IsInstalled()
    {
        // A non-Windows or non-interactive process never counts as installed.
        if (!OperatingSystem.IsWindows() || !Environment.UserInteractive)
            return false;
        var applicationDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "TorvetoAI Local",
            "App");
        // Needs both a case-insensitive path match and the marker file, so a copied exe or an
        // unmarked folder returns false.
        return string.Equals(
                Environment.ProcessPath,
                Path.Combine(applicationDirectory, ApplicationFile),
                StringComparison.OrdinalIgnoreCase)
            && File.Exists(Path.Combine(applicationDirectory, InstallMarker));
    }

    internal static void LaunchInstaller(string path)
    {
        using var current = Process.GetCurrentProcess();
        var start = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(path)!,
        };
        start.ArgumentList.Add("--upgrade");
        // Process id and start time, as invariant-culture UTC ticks, together tell this process
        // apart from a later one reusing the same id.
        start.ArgumentList.Add(current.Id.ToString(CultureInfo.InvariantCulture));
        start.ArgumentList.Add(current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
        // A null result becomes an IOException; disposing the handle leaves the installer running.
        using var installer = Process.Start(start)
            ?? throw new IOException("Installer could not start.");
    }

    internal WindowsUpdateStatus GetStatus()
    {
        lock (gate)
            return Status();
    }

    internal Task<WindowsUpdateStatus> CheckAsync(CancellationToken ct)
    {
        lock (gate)
        {
            // Without a key or during an install, the current status is returned with no check
            // started.
            if (publicKey is null || installing)
                return Task.FromResult(Status());
            // A new check starts only when none is running; a finished task is replaced.
            if (pendingCheck is null || pendingCheck.IsCompleted)
                pendingCheck = CheckCoreAsync(publicKey.Value);
            // WaitAsync lets one caller stop waiting without cancelling the shared check, which
            // receives no token.
            return pendingCheck.WaitAsync(ct);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (publicKey is null)
            return;
        using var timer = new PeriodicTimer(AutomaticInterval);
        // do-while runs the first cleanup and check at startup, before any timer tick;
        // cancellation ends the loop by throwing from the awaits.
        do
        {
            CleanOldDownloads();
            await CheckAsync(stoppingToken);
        } while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    private WindowsUpdateStatus Status()
    {
        var release = NewerRelease();
        // Precedence is disabled, unchecked, unavailable, current, available; e.g. checked with
        // latest 1.5.0 over installed 1.4.2 gives "available" plus a link.
        var status = publicKey is null
            ? "disabled"
            : checkedAtUtc is null
                ? "unchecked"
                : latest is null
                    ? "unavailable"
                    : release is null
                        ? "current"
                        : "available";
        var link = release is null
            ? null
            : new WindowsUpdateReleaseLink(
                release.Version,
                release.InstallerUrl,
                release.ZipUrl,
                release.PublishedAt);
        return new WindowsUpdateStatus(
            InstalledVersion.ToString(),
            status,
            checkedAtUtc,
            publicKey is not null && launchInstaller is not null,
            installing,
            link);
    }

    private WindowsUpdateRelease? NewerRelease()
    {
        var release = latest;
        // Version.Parse throws on a malformed version; latest "1.4.2" equal to installed yields
        // null, so status is "current".
        if (release is null || Version.Parse(release.Version) <= InstalledVersion)
            return null;
        return release;
    }

    private void CleanOldDownloads()
    {
        try
        {
            var root = new DirectoryInfo(stagingRoot);
            // A missing root or a root that is a reparse point is left untouched.
            if (!root.Exists || root.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return;
            var cutoff = DateTime.UtcNow.AddDays(-1);
            foreach (var directory in root.EnumerateDirectories($"{StagingPrefix}*"))
            {
                // Skips folders under a day old or whose suffix is not a 32-digit "N" GUID, so
                // "setup-abc" stays.
                if (directory.CreationTimeUtc > cutoff
                    || !Guid.TryParseExact(
                        directory.Name[StagingPrefix.Length..],
                        "N",
                        out _))
                    continue;
                RemoveDownload(directory.FullName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void RemoveDownload(string path)
    {
        try
        {
            var directory = new DirectoryInfo(path);
            if (!directory.Exists || directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return;
            // Deletes only the staged installer, then a non-recursive directory delete, so a
            // folder with other contents throws and is kept.
            File.Delete(Path.Combine(path, StagedInstaller));
            directory.Delete();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
