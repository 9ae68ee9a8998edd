/*
 * Writes each provider exchange to disk, but only when the debug directory environment variable is
 * set. BeginAsync creates the log and records the request body. The caller then reads the response
 * through ReadBoundedResponseAsync, which enforces a byte limit and, in its finally block, writes
 * whatever it buffered, marked partial if reading stopped early. TryCaptureResponseAsync does the
 * same for error bodies, with a two-second cap, and ignores read failures. Every write replaces
 * the credential's UTF-8 bytes with a marker, and storage failures only print a single warning.
 */
using System.IO;
using System.Net;
using System.Text;
namespace Torveto.Api.LocalCloud;
sealed class LlmWireLog
{
    internal const string DirectorySetting = "TORVETO_LLM_DEBUG_DIR";
    static readonly byte[] Redacted = "[REDACTED]"u8.ToArray();
    readonly byte[]? credentialBytes;
    string? prefix;
    /// <summary>
    /// The first Warn call sets this to 1 through Interlocked.Exchange, so at most one warning is
    /// printed per process.
    /// </summary>
    static int warned;
    public LlmWireLog(string prefix, string credential)
    {
        this.prefix = prefix;
        // An empty credential leaves this null, which skips the redaction loop in WriteAsync.
        credentialBytes = string.IsNullOrEmpty(credential) ? null : Encoding.UTF8.GetBytes(credential);
    }
    internal static async Task<LlmWireLog?> BeginAsync(string operation, HttpContent content, string credential, CancellationToken ct)
    {
        var directory = Environment.GetEnvironmentVariable(DirectorySetting);
        // Unset or blank turns capture off and returns null, so every caller must allow for a
        // missing log.
        if (string.IsNullOrWhiteSpace(directory)) return null;
        try
        {
            if (!Path.IsPathFullyQualified(directory)) throw new ArgumentException("The diagnostic directory must be an absolute path.");
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory);
            else Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // A sortable UTC stamp plus a fresh GUID makes each prefix unique, which the CreateNew
            // mode in WriteAsync depends on.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss.fffffff'Z'", System.Globalization.CultureInfo.InvariantCulture);
            var log = new LlmWireLog(Path.Combine(directory, $"{stamp}-{operation}-{Guid.NewGuid():N}"), credential);
            var requestBody = await content.ReadAsByteArrayAsync(ct);
            await log.WriteAsync("request", requestBody);
            return log;
        }
        catch (Exception ex) when (IsStorageError(ex))
        {
            Warn(ex);
            return null;
        }
    }
    internal Task WriteResponseAsync(HttpStatusCode status, ReadOnlyMemory<byte> body, bool complete = true) =>
        WriteAsync($"response-{(int)status}{(complete ? "" : "-partial")}", body);
    internal async Task TryCaptureResponseAsync(HttpResponseMessage response, int maxBytes, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels after two seconds or when the caller's token fires, whichever
        // comes first.
        deadline.CancelAfter(TimeSpan.FromSeconds(2));
        try { await ReadBoundedResponseAsync(response, maxBytes, "Provider error body exceeds limit.", this, deadline.Token); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or OperationCanceledException) { }
    }
    internal static async Task<byte[]> ReadBoundedResponseAsync(HttpResponseMessage response, int maxBytes, string limitMessage, LlmWireLog? log, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        bool complete = false;
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            var chunk = new byte[8192];
            while (true)
            {
                var read = await stream.ReadAsync(chunk, ct);
                if (read == 0) break;
                // Example: maxBytes 10000, 8192 bytes buffered and 8192 more read gives remaining
                // 1808, so 1808 bytes are kept for the log and the read throws.
                var remaining = maxBytes - (int)buffer.Length;
                if (read > remaining)
                {
                    if (log != null) buffer.Write(chunk, 0, remaining);
                    throw new InvalidDataException(limitMessage);
                }
                buffer.Write(chunk, 0, read);
            }
            complete = true;
            return buffer.ToArray();
        }
        finally
        {
            // This runs on success and on every failure, so truncated or failed reads are still
            // logged. GetBuffer avoids a copy, but its bytes are only valid up to Length.
            if (log != null) await log.WriteResponseAsync(response.StatusCode, buffer.GetBuffer().AsMemory(0, (int)buffer.Length), complete);
        }
    }
    async Task WriteAsync(string kind, ReadOnlyMemory<byte> body)
    {
        try
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Options = FileOptions.Asynchronous
            };
            if (!OperatingSystem.IsWindows())
            {
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }
            await using var file = new FileStream(prefix + "." + kind + ".log", options);
            // Each pass writes the bytes before the next match and then the marker, and drops both
            // from the body, so every occurrence gets replaced.
            while (credentialBytes != null)
            {
                var hit = body.Span.IndexOf(credentialBytes);
                if (hit < 0) break;
                await file.WriteAsync(body[..hit]);
                await file.WriteAsync(Redacted);
                body = body[(hit + credentialBytes.Length)..];
            }
            await file.WriteAsync(body);
        }
        catch (Exception ex) when (IsStorageError(ex)) { Warn(ex); }
    }
    /// <summary>
    /// ArgumentException also covers the relative-path check thrown in BeginAsync.
    /// </summary>
    static bool IsStorageError(Exception error) =>
        error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException;
    static void Warn(Exception error)
    {
        if (Interlocked.Exchange(ref warned, 1) == 0)
            Console.Error.WriteLine($"Cannot write {DirectorySetting} diagnostic logs ({error.GetType().Name}).");
    }
}
