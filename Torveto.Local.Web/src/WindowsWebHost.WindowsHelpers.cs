/*
 * Provides Windows-only helpers for the local web host. They check that a request's Windows
 * identity matches the user running the process, open a folder in Explorer, turn cloud connection
 * states into JSON error replies, and prepare per-installation state on first start. Identities
 * are read from HttpContext.Items under their type keys, so an earlier pipeline step must store
 * them there. PrepareDesktopState holds an exclusive lock file while it reads or creates
 * installation.id and, when needed, creates both databases through InitializeState, keeping the ID
 * file and the two stores in step.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Access;
using Torveto.Local.Online;
using Torveto.Local.Licensing;
using Torveto.Local.Pilot;
using Torveto.Local.Identity.Windows;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;

internal static partial class WindowsWebHost
{
    /// <summary>
    /// Compares the caller's SID with the SID of the process user. A mismatch, or a missing SID on
    /// either side, throws instead of returning a result.
    /// </summary>
    private static async Task<IResult> OpenFolderInExplorer(
        HttpContext context,
        string folder)
    {
        using WindowsIdentity expected = WindowsIdentity.GetCurrent();
        SecurityIdentifier? caller = GetIdentity(context).User;
        if (caller is null || expected.User is null || !caller.Equals(expected.User))
        {
            throw new UnauthorizedAccessException();
        }
        // A folder that is missing or unreachable gets a 404 JSON reply before Explorer is
        // started.
        if (!Directory.Exists(folder))
        {
            return Results.Json(new
            {
                error = "Priečinok nie je dostupný. Skontroluj jeho umiestnenie alebo pripojenie."
            }, statusCode: StatusCodes.Status404NotFound);
        }
        // Only Win32Exception and InvalidOperationException become a 500 JSON reply. Other
        // exceptions, including cancellation through RequestAborted, propagate to the caller.
        try
        {
            await WindowsExplorer.OpenAsync(folder, context.RequestAborted);
            return Results.NoContent();
        }
        catch (Exception exception)
            when (exception is System.ComponentModel.Win32Exception
                || exception is InvalidOperationException)
        {
            return Results.Json(
                new { error = "Priečinok sa nepodarilo otvoriť v Prieskumníkovi." },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>
    /// If the entry is absent, the cast yields null and the caller's later .User access throws. An
    /// object of another type under the key throws InvalidCastException.
    /// </summary>
    private static WindowsIdentity GetIdentity(HttpContext context) =>
        (WindowsIdentity)context.Items[typeof(WindowsIdentity)]!;

    private static ExternalIdentity GetExternal(HttpContext context) =>
        (ExternalIdentity)context.Items[typeof(ExternalIdentity)]!;

    private sealed record EssProjectRequest(Guid? ProjectId);

    /// <summary>
    /// JsonRequired makes deserialization fail when Model is absent. ExpectedRevision may be
    /// omitted and then stays null.
    /// </summary>
    private sealed record DefaultModelRequest(
        [property: JsonRequired] string Model,
        long? ExpectedRevision = null);
    private sealed record EssRootRequest(string Folder);
    private sealed class CloudSessionSupersededException : Exception;
    private sealed class CloudSessionExpiredException : Exception;
    /// <summary>
    /// Does the same SID comparison as OpenFolderInExplorer but returns false instead of throwing.
    /// The process identity is disposed after the check.
    /// </summary>
    internal static bool IsCurrentUser(HttpContext ctx)
    {
        using WindowsIdentity expected = WindowsIdentity.GetCurrent();
        return GetIdentity(ctx).User is not null
            && expected.User is not null
            && GetIdentity(ctx).User!.Equals(expected.User);
    }
    /// <summary>
    /// Returns a 409 reply that tells the client the account connection was renewed while the
    /// request was running.
    /// </summary>
    internal static IResult CloudRetryResult() => Results.Conflict(new
    {
        error = "cloud_connection_changed",
        message = "Pripojenie k účtu sa medzitým obnovilo. Použi Obnoviť."
    });
    /// <summary>
    /// Expired and Rejected share the error code cloud_sign_in_required with 403 and differ only in
    /// message. Any status not listed, including undefined enum values, falls to
    /// cloud_connection_missing with 503.
    /// </summary>
    internal static IResult CloudStatusResult(CloudConnectionStatus status)
    {
        var (error, message, statusCode) = status switch
        {
            CloudConnectionStatus.Expired => (
                "cloud_sign_in_required",
                "Cloudové pripojenie vypršalo. Obnov ho v ponuke Účet Torveto.",
                StatusCodes.Status403Forbidden),
            CloudConnectionStatus.Rejected => (
                "cloud_sign_in_required",
                "Server odmietol cloudové pripojenie. Obnov ho v ponuke Účet Torveto.",
                StatusCodes.Status403Forbidden),
            CloudConnectionStatus.AccessDenied => (
                "cloud_access_denied",
                "Cloudová operácia nie je povolená. Skontroluj oprávnenia alebo zostávajúci limit účtu.",
                StatusCodes.Status403Forbidden),
            CloudConnectionStatus.InvalidResponse => (
                "cloud_unavailable",
                "Účet Torveto je prihlásený. Aplikácia nedokázala spracovať odpoveď cloudového servera. Skús akciu zopakovať. Ak sa chyba opakuje, kontaktuj podporu Torveto.",
                StatusCodes.Status503ServiceUnavailable),
            CloudConnectionStatus.Unavailable => (
                "cloud_unavailable",
                "Účet Torveto je pripojený, ale cloudové služby na serveri momentálne nie sú dostupné.",
                StatusCodes.Status503ServiceUnavailable),
            _ => (
                "cloud_connection_missing",
                "Účet Torveto je pripojený, ale cloudové pripojenie pre túto aplikáciu zatiaľ nebolo vytvorené. Aktualizuj údaje účtu.",
                StatusCodes.Status503ServiceUnavailable)
        };
        return Results.Json(new { error, message }, statusCode: statusCode);
    }
    private sealed record CloudProjectPrepareRequest(Guid? ProjectId);

    private sealed record CloudProjectConfirmRequest(string PreviewId);

    /// <summary>
    /// The cloud project key a resolve names; none resolves the project's own history project.
    /// </summary>
    private sealed record ForeignKeyRequest(Guid? ExternalKey);

    private sealed record EssChatRequest(Guid TurnId, string Question, string Model);
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(2);
    /// <summary>
    /// The extension is lowercased, so "Notes.HTML" maps to "text/plain; charset=utf-8". Markup
    /// formats are therefore sent as plain text rather than rendered. A name with no extension or
    /// an unknown one gets application/octet-stream.
    /// </summary>
    private static string ContentType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".txt" or ".xml" or ".htm" or ".html" or ".csv" or ".json" or ".rtf" or ".log" => "text/plain; charset=utf-8",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Produces 64 lowercase hex characters from the SHA-256 of the UTF-8 name. The result is
    /// stable for the same name and case-sensitive, so "a.pdf" and "A.pdf" get different IDs.
    /// </summary>
    private static string ArchiveEntryId(string name) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(name))).ToLowerInvariant();

    /// <summary>
    /// Throws unless the variable is set to text that is not all whitespace. For example, "  " is
    /// rejected just like an unset variable.
    /// </summary>
    private static string Setting(string name) => Environment.GetEnvironmentVariable(name)
        is { Length: > 0 } value && !string.IsNullOrWhiteSpace(value)
        ? value
        : throw new InvalidOperationException($"Chýba nastavenie {name}.");

    /// <summary>
    /// Refuses to run if either database path already exists, so existing stores are never
    /// overwritten.
    /// </summary>
    private static void InitializeState(string identityPath, string cachePath)
    {
        if (LocalStore.PathExists(identityPath) || LocalStore.PathExists(cachePath))
        {
            throw new IOException("Databázy už existujú. Inicializácia vyžaduje nový adresár.");
        }
        IdentityStore.CreateNew(identityPath);
        SqliteEntitlementCache.CreateNew(cachePath);
    }

    private static string PrepareDesktopState(string directory,
        string identityPath, string cachePath)
    {
        string lockPath = Path.Combine(directory, "installation.lock");
        string idPath = Path.Combine(directory, "installation.id");
        // Rejects a lock or ID file that is a reparse point, so neither can redirect to a file
        // elsewhere.
        foreach (string marked in new[] { lockPath, idPath })
        {
            if (LocalStore.PathExists(marked)
                && File.GetAttributes(marked).HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException("Súbor inštalácie nesmie obsahovať presmerovanie.");
            }
        }
        using FileStream installationLock = new(lockPath,
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // The FileShare.None lock opened above stays held until this method returns. A second
        // start in parallel fails to open it instead of racing the checks below.
        bool identityExists = LocalStore.PathExists(identityPath);
        bool cacheExists = LocalStore.PathExists(cachePath);
        // The two stores must either both exist or both be absent. Any other combination counts as
        // a broken installation.
        if (identityExists != cacheExists)
        {
            throw new IOException("Úložisko inštalácie je neúplné.");
        }
        if (LocalStore.PathExists(idPath))
        {
            using FileStream idFile = File.OpenRead(idPath);
            using StreamReader reader = new(idFile);
            // The file size is bounded to 1–1024 bytes before any content is read.
            if (idFile.Length <= 0 || idFile.Length > 1024)
            {
                throw new InvalidDataException("Neplatná veľkosť ID inštalácie.");
            }
            string value = reader.ReadToEnd().Trim();
            // After trimming, the ID must be 1–256 characters long with no control characters.
            if (value.Length is > 256 or 0 || value.Any(char.IsControl))
            {
                throw new InvalidDataException("Neplatné uložené ID inštalácie.");
            }
            // When the ID exists but no stores do, fresh stores are created and the stored ID is
            // kept.
            if (!identityExists)
            {
                InitializeState(identityPath, cachePath);
            }
            return value;
        }
        // Stores without an ID file are rejected rather than given a new ID.
        if (identityExists)
        {
            throw new IOException("Existujúce úložisko nemá installation.id.");
        }
        string installationId = Guid.NewGuid().ToString("N");
        // Writes to a uniquely named temp file and then moves it, so installation.id never appears
        // half-written. The finally block removes the temp file if the write or move fails.
        string pending = Path.Combine(directory,
            $"installation-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(pending, installationId);
            File.Move(pending, idPath);
        }
        finally
        {
            if (File.Exists(pending)) File.Delete(pending);
        }
        InitializeState(identityPath, cachePath);
        return installationId;
    }
}
