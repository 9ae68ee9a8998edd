/*
 * Holds the current Ollama connection as an immutable Snapshot with a revision number. The
 * snapshot is replaced only under the lock and read without it. Save checks the expected revision
 * and that no work is running, builds the candidate connection, writes it as protected JSON and
 * only then publishes it. Use, BeginModelChange and BeginInstallationChange each return a Usage
 * lease that raises the active count and marks a model use, a model change or an installation
 * change. Disposing the lease undoes that mark. A lease is refused when its snapshot is no longer
 * the current one, so tasks never run against a target replaced in the meantime.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Torveto.Local.Online;

namespace Torveto.Local.Web;

internal sealed partial class WindowsOllamaSettings
{
    /// <summary>
    /// Size limit of 32 KiB handed to the protection transform when the settings file is written.
    /// </summary>
    private const int MaximumFileBytes = 32 * 1024;
    private readonly string path;
    private readonly object gate = new();
    /// <summary>
    /// Replaced only inside the gate lock; Current reads it without locking through Volatile.
    /// </summary>
    private Snapshot current;
    /// <summary>
    /// The office token is kept only here, outside the snapshot, so Candidate can reuse it when the
    /// office address does not change.
    /// </summary>
    private string? token;
    /// <summary>
    /// Number of live leases of every kind; Save and BeginInstallationChange both require it to be
    /// zero.
    /// </summary>
    private int active;
#pragma warning disable IDE0032
    /// <summary>
    /// Live Use leases per normalized model name; an entry is removed when its count reaches zero,
    /// so ContainsKey means the model is in use.
    /// </summary>
    private readonly Dictionary<string, int> modelUses = new(StringComparer.Ordinal);
    /// <summary>
    /// Normalized name of the single model now being downloaded or removed, or null when none is.
    /// </summary>
    private string? changingModel;
    private bool changingInstallation;
    internal Snapshot Current => Volatile.Read(ref current);

    internal Snapshot Preview(OllamaSettingsRequest request)
    {
        lock (gate)
        {
            CheckChange(request.ExpectedRevision);
            var connection = Candidate(request, out _);
            // Keeps the current revision, so Use with preview set still accepts this snapshot
            // while the revision stays unchanged and the settings are not managed.
            return new Snapshot(current.Revision, connection, false);
        }
    }

    internal Snapshot Save(OllamaSettingsRequest request)
    {
        lock (gate)
        {
            // Unlike Preview, Save refuses to run without a revision to check against.
            if (!request.ExpectedRevision.HasValue)
                throw new ArgumentException("Chýba verzia nastavenia Ollamy.");
            CheckChange(request.ExpectedRevision);
            // A running task holds a lease on the old snapshot, so changing the target under it is
            // refused.
            if (active > 0)
                throw new InvalidOperationException("Ollama práve spracúva úlohu. Počkaj na dokončenie alebo úlohu zastav.");
            var connection = Candidate(request, out var nextToken);
            if (connection.Mode == "office" && !request.OfficeConsent)
                throw new ArgumentException("Potvrď spracovanie pripraveného textu na kancelárskom serveri.");
            // For example, a save against revision 4 produces and stores revision 5.
            var next = new Snapshot(current.Revision + 1L, connection, false);
            // Only office mode stores a URL, and only local mode stores a port; nextToken is null
            // for every mode except office.
            Write(new Stored(
                next.Revision,
                connection.Mode,
                connection.Mode == "office" ? connection.Address?.AbsoluteUri : null,
                nextToken,
                connection.Mode == "local" ? connection.Address?.Port : null));
            // Memory is updated only after Write succeeds, so a failed write leaves the token and
            // snapshot unchanged.
            token = nextToken;
            Volatile.Write(ref current, next);
            return next;
        }
    }

    internal Snapshot CaptureForInference(long? expectedRevision)
    {
        var snapshot = Current;
        var connection = snapshot.RequireConnection();
        if (connection.Mode == "disabled")
            throw new OllamaProfileConflictException("Lokálna AI je vypnutá. Pripoj Ollamu v nastaveniach lokálnej AI.");
        // An unmanaged office connection always needs a matching revision: with expectedRevision
        // null and current revision 5, null != 5 and the call throws.
        if (expectedRevision.HasValue || (!snapshot.Managed && connection.Mode == "office"))
        {
            if (expectedRevision != snapshot.Revision)
                throw new OllamaProfileConflictException("Pripojenie k Ollame sa zmenilo. Obnov modely a skontroluj cieľ spracovania.");
        }
        return snapshot;
    }

    internal IDisposable Use(Snapshot snapshot, string? model = null, bool preview = false)
    {
        // The model name is normalized before taking the lock, so the counts, the changingModel
        // comparison and the Usage key all use the same form.
        var normalized = model is null ? null : OllamaModelOperations.NormalizeModelName(model);
        lock (gate)
        {
            // A snapshot that is not the current object passes only for a preview at the same
            // revision while the settings are not managed.
            if (!ReferenceEquals(current, snapshot) && (!preview || current.Managed || current.Revision != snapshot.Revision))
                throw new OllamaProfileConflictException("Pripojenie k Ollame sa zmenilo. Znova vyber model a spusti úlohu.");
            CheckInstallation();
            if (normalized is not null)
            {
                if (string.Equals(changingModel, normalized, StringComparison.Ordinal))
                    throw new OllamaModelConflictException("model_change_in_progress", "Tento model sa práve sťahuje alebo odstraňuje.");
                // For example, a model with one use goes to two; Usage.Dispose lowers it again and
                // removes the entry at one.
                modelUses[normalized] = modelUses.GetValueOrDefault(normalized) + 1;
            }
            active++;
            return new Usage(this, normalized, false);
        }
    }

    internal IDisposable BeginModelChange(Snapshot snapshot, string model, Func<bool>? isDefault = null)
    {
        var normalized = OllamaModelOperations.NormalizeModelName(model);
        lock (gate)
        {
            if (!ReferenceEquals(current, snapshot))
                throw new OllamaProfileConflictException("Pripojenie k Ollame sa zmenilo. Obnov katalóg modelov.");
            if (!AllowsModelManagement(snapshot))
                throw new UnauthorizedAccessException();
            CheckInstallation();
            if (changingModel is not null)
                throw new OllamaModelConflictException("model_change_in_progress", "Počkaj na dokončenie prebiehajúcej správy modelu.");
            if (modelUses.ContainsKey(normalized))
                throw new OllamaModelConflictException("model_in_use", "Tento model používa čakajúca alebo prebiehajúca úloha.");
            // The default check runs last and inside the lock, after the cheaper conflict checks
            // have passed.
            if (isDefault?.Invoke() == true)
                throw new OllamaModelConflictException("model_is_default", "Tento model je predvolený pre aktívny účet Torveto. Najskôr zmeň alebo zruš jeho predvoľbu.");
            changingModel = normalized;
            active++;
            return new Usage(this, normalized, true);
        }
    }
#pragma warning restore IDE0032
    internal IDisposable BeginInstallationChange(long? expectedRevision)
    {
        lock (gate)
        {
            if (!WindowsOllamaInstallation.AllowsManagement(current))
                throw new UnauthorizedAccessException();
            // A null expectedRevision never equals the long revision, so it always fails here.
            if (expectedRevision != current.Revision)
                throw new OllamaProfileConflictException("Pripojenie k Ollame sa zmenilo. Over jeho stav znova.");
            CheckInstallation();
            if (active > 0)
                throw new OllamaModelConflictException("ollama_in_use", "Ollamu používa čakajúca alebo prebiehajúca úloha. Počkaj na dokončenie alebo ju zastav.");
            // Raising active blocks Save and any other installation change, while
            // changingInstallation blocks Use and BeginModelChange through CheckInstallation.
            changingInstallation = true; active++;
            return new Usage(this, null, false, true);
        }
    }

    private void CheckInstallation()
    { if (changingInstallation) throw new OllamaModelConflictException("ollama_installation_in_progress", "Prebieha inštalácia alebo odinštalovanie Ollamy."); }

    internal bool IsModelInUse(string model)
    {
        lock (gate) return modelUses.ContainsKey(OllamaModelOperations.NormalizeModelName(model));
    }

    /// <summary>
    /// Models can be managed only on an unmanaged local connection to a loopback address that has
    /// no token.
    /// </summary>
    internal static bool AllowsModelManagement(Snapshot snapshot) =>
        !snapshot.Managed
        && snapshot.Connection is { Mode: "local", Address.IsLoopback: true, HasToken: false };

    /// <summary>
    /// Managed settings cannot be previewed or saved; a null expectedRevision skips the revision
    /// check, which Save then rejects on its own.
    /// </summary>
    private void CheckChange(long? expectedRevision)
    {
        if (current.Managed)
            throw new UnauthorizedAccessException();
        if (expectedRevision.HasValue && expectedRevision.Value != current.Revision)
            throw new InvalidOperationException("Nastavenie Ollamy sa medzitým zmenilo. Načítaj ho znova.");
    }

    private OllamaConnection Candidate(OllamaSettingsRequest request, out string? nextToken)
    {
        nextToken = null;
        if (request.Mode != "office")
            return CreateConnection(request.Mode, request.Url, null, request.Port);
        // The URL is parsed first without a token, only so its address can be compared with the
        // current one.
        var previewed = OllamaConnection.Office(request.Url ?? "", null);
        // Asking to clear the token and supplying a new one at the same time is ambiguous, so the
        // request is rejected.
        if (request.ClearToken && !string.IsNullOrEmpty(request.Token))
            throw new ArgumentException("Vyber uloženie alebo vymazanie prístupového tokenu.");
        // A supplied token wins; otherwise the stored token is kept only when the address is
        // unchanged, so moving to another server drops it unless a new one is given.
        if (!request.ClearToken)
            nextToken = !string.IsNullOrEmpty(request.Token)
                ? request.Token
                : previewed.Address == current.Connection?.Address ? token : null;
        return OllamaConnection.Office(previewed.Address!.AbsoluteUri, nextToken);
    }

    /// <summary>
    /// Local mode falls back to port 11434 when no port is given.
    /// </summary>
    private static OllamaConnection CreateConnection(string? mode, string? url, string? token, int? port) => mode switch
    {
        "local" => OllamaConnection.Local(port ?? 11434),
        "office" => OllamaConnection.Office(url ?? "", token),
        "disabled" => OllamaConnection.Disabled(),
        _ => throw new ArgumentException("Vyber spôsob pripojenia k Ollame.")
    };

    private void Write(Stored value)
    {
        RejectRedirectedFile();
        var plain = JsonSerializer.SerializeToUtf8Bytes(value);
        byte[] protectedBytes;
        // The plaintext JSON is zeroed whether or not the protection step succeeds.
        try { protectedBytes = WindowsUserDataProtection.Transform(plain, false, MaximumFileBytes); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        // The temporary file sits beside the target with a unique name and is created with
        // CreateNew; the finally block deletes it when the move did not happen.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(protectedBytes);
                // Flushed to disk before the move, so the replaced file is never partly written.
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// A missing file is allowed, as on the first save; an existing file that is a reparse point is
    /// refused.
    /// </summary>
    private void RejectRedirectedFile()
    {
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Nastavenie Ollamy obsahuje presmerovanú cestu.");
        }
        catch (FileNotFoundException) { }
    }

    /// <summary>
    /// RequireConnection turns a null connection into a profile conflict, so callers never act on
    /// an unset connection.
    /// </summary>
    internal sealed record Snapshot(long Revision, OllamaConnection? Connection, bool Managed)
    {
        internal OllamaConnection RequireConnection() =>
            Connection ?? throw new OllamaProfileConflictException("Nastavenie Ollamy je neplatné. Otvor nastavenia lokálnej AI.");
    }

    /// <summary>
    /// The shape serialized to JSON and then protected before it is written to disk.
    /// </summary>
    private sealed record Stored(
        long Revision,
        string Mode,
        string? Url,
        string? Token,
        int? Port);

    private sealed class Usage : IDisposable
    {
        private string? model;
        private bool mutation;
        private bool installation;
        private WindowsOllamaSettings? owner;

        public Usage(WindowsOllamaSettings settings, string? model, bool mutation, bool installation = false)
        {
            this.model = model;
            this.mutation = mutation;
            this.installation = installation;
            owner = settings;
        }

        public void Dispose()
        {
            // Clearing the owner atomically makes a second Dispose do nothing, so counts are never
            // released twice.
            var value = Interlocked.Exchange(ref owner, null);
            if (value is null) return;
            lock (value.gate)
            {
                value.active--;
                // Installation is checked first, then model change, then model use, matching the
                // flags each Begin method sets.
                if (installation) value.changingInstallation = false;
                else if (mutation) value.changingModel = null;
                else if (model is not null)
                {
                    if (value.modelUses[model] == 1) value.modelUses.Remove(model);
                    else value.modelUses[model]--;
                }
            }
        }
    }
}
