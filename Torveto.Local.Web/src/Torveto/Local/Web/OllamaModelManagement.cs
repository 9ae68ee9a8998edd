/*
 * Manages local models for one connection profile: listing installed models, running a single
 * background download and removing a model after checking its digest. Every request carries the
 * settings revision, and a job or inventory is tied to that revision, so work started under an
 * older profile is not shown as active under a newer one. A single lock guards the job table and
 * the pulling and removing flags, which keep at most one pull or removal running at a time. Each
 * operation takes a lease from the caller's reserve callback and holds it until the work ends.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Torveto.Local.Web;

internal sealed class OllamaModelManagement
{
    /// <summary>
    /// Only the most recent job records stay queryable. The running pull is always the newest
    /// entry, so trimming never drops it.
    /// </summary>
    private const int RetainedJobs = 24;
    private const int MaxTrackedLayers = 256;
    private const long MaxLayerBytes = 36028797018963967;
    private readonly IHostApplicationLifetime lifetime;
    private readonly ILogger<OllamaModelManagement> logger;
    /// <summary>
    /// Guards jobs, jobOrder, pulling, removing and every PullJob.View replacement, because
    /// progress callbacks and the background pull run on other threads than the request handlers.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, PullJob> jobs = [];
    private readonly Queue<Guid> jobOrder = [];
    private PullJob pulling;
    private bool removing;

    public OllamaModelManagement(IHostApplicationLifetime lifetime,
        ILogger<OllamaModelManagement> logger = null)
    {
        this.lifetime = lifetime;
        this.logger = logger;
        // Default delegates call OllamaModelOperations, and an init accessor can replace them
        // without changing the job logic.
        ListModels = (connection, ct) => OllamaModelOperations.ListAsync(connection, ct);
        PullModel = (connection, model, report, ct) => OllamaModelOperations.PullAsync(
            connection, model, report, ct);
        DeleteModel = (connection, model, ct) => OllamaModelOperations.RemoveAsync(
            connection, model, ct);
    }

    internal Func<OllamaConnection, CancellationToken, Task<IReadOnlyList<OllamaInstalledModel>>> ListModels { get; init; }
    internal Func<OllamaConnection, string, Action<OllamaPullUpdate>, CancellationToken, Task> PullModel { get; init; }
    internal Func<OllamaConnection, string, CancellationToken, Task<bool>> DeleteModel { get; init; }

    internal async Task<OllamaModelInventory> GetInventoryAsync(
        WindowsOllamaSettings.Snapshot profile, bool canManage, string defaultModel,
        Func<string, string> removalBlock, CancellationToken ct)
    {
        var connection = profile.Connection;
        // The caller's permission is narrowed further by the profile, so a locked profile lists
        // models but marks none as removable.
        canManage = canManage
            && WindowsOllamaSettings.AllowsModelManagement(profile);
        // A missing or disabled connection returns the catalog at once, without contacting the
        // service.
        if (connection is null || connection.Mode == "disabled")
            return new(
                profile.Revision, false, Catalog, [],
                null, connection is null ? "invalid_configuration" : "disabled", defaultModel);
        IReadOnlyList<OllamaInstalledModel> installed;
        try
        {
            installed = await ReadModelsAsync(connection, ct);
        }
        catch (Exception error) when (error is HttpRequestException
            or InvalidOperationException or IOException or JsonException
            || error is OperationCanceledException && !ct.IsCancellationRequested)
        {
            lock (gate)
                return new(
                    profile.Revision, canManage, Catalog, [],
                    ActiveFor(profile.Revision), Diagnostic(error), defaultModel);
        }

        bool busy;
        OllamaModelJobSnapshot active;
        lock (gate)
        {
            active = ActiveFor(profile.Revision);
            busy = removing || active is not null;
        }
        var models = installed.Select(model =>
        {
            // The caller's block reason wins. Otherwise any running pull or removal blocks
            // removal, so a model is removable only when management is allowed and no reason is
            // set.
            var reason = canManage ? removalBlock(model.Name) : null;
            if (canManage && busy && reason is null)
                reason = "Počkaj na dokončenie správy modelov.";
            return new OllamaInventoryModel(model.Name, model.SizeBytes, model.Digest,
                model.IsCompletion, model.ParameterSize, model.Quantization,
                defaultModel is not null && SameModel(model.Name, defaultModel),
                canManage && reason is null, reason);
        }).ToArray();
        return new(profile.Revision, canManage, Catalog, models, active, "ready", defaultModel);
    }

    internal OllamaModelJobSnapshot StartPull(WindowsOllamaSettings.Snapshot profile,
        string model, Func<string, IDisposable> reserve)
    {
        var connection = RequireEditableLocal(profile);
        var selected = model?.Trim();
        // The name must start with a letter or digit, may have one namespace segment before a
        // slash and one tag after a colon, and is capped at 249 characters.
        if (selected is null || selected.Length is 0 or > 249
            || !Regex.IsMatch(selected, @"\A[A-Za-z0-9][A-Za-z0-9._-]*(?:/[A-Za-z0-9][A-Za-z0-9._-]*)?(?::[A-Za-z0-9._-]+)?\z"))
            throw new ArgumentException(
                "Zadaj názov z knižnice Ollama, napríklad qwen3:4b alebo autor/model:tag.");
        // An untagged name gets the default tag, e.g. "owner/mymodel" becomes
        // "owner/mymodel:latest", so later comparisons and the duplicate check see the same form.
        if (!selected.Contains(':')) selected += ":latest";
        if (!OllamaClient.IsSupportedLocalModelName(selected))
            throw new ArgumentException("Vyber variant modelu, ktorý možno spustiť lokálne.");
        lock (gate)
        {
            var existing = pulling?.View;
            // Repeating a request for the model already being pulled under the same revision
            // returns that job instead of raising a conflict.
            if (existing is not null && existing.Revision == profile.Revision
                && SameModel(existing.Model, selected)) return existing;
            RequireIdle();
            // The lease is taken inside the lock and before any state changes, so if reserve
            // throws, no job is registered.
            var lease = reserve(selected);
            var job = new PullJob(profile.Revision, selected, lifetime.ApplicationStopping);
            pulling = job;
            jobs.Add(job.View.Id, job);
            jobOrder.Enqueue(job.View.Id);
            while (jobOrder.Count > RetainedJobs) jobs.Remove(jobOrder.Dequeue());
            // Runs without being awaited. The lease now belongs to RunPullAsync, which disposes it
            // when the job ends.
            _ = Task.Run(() => RunPullAsync(connection, job, lease));
            return job.View;
        }
    }

    internal OllamaModelJobSnapshot GetJob(Guid id, long revision)
    {
        lock (gate) return FindJob(id, revision).View;
    }

    internal OllamaModelJobSnapshot Cancel(Guid id, long revision)
    {
        lock (gate)
        {
            var job = FindJob(id, revision);
            // Only the current pull can be cancelled, and a second request is ignored. The
            // CancelAsync task is kept so RunPullAsync can await it before disposing the source.
            if (ReferenceEquals(pulling, job) && job.View.Status != "cancelling")
            {
                job.View = job.View with { Status = "cancelling" };
                job.CancellationDispatch = job.Cancellation.CancelAsync();
            }
            return job.View;
        }
    }

    internal async Task RemoveAsync(WindowsOllamaSettings.Snapshot profile,
        string model, string expectedDigest, Func<string, IDisposable> reserve, CancellationToken ct)
    {
        var connection = RequireEditableLocal(profile);
        if (model is null || model.Length > 256
            || !OllamaClient.IsSupportedLocalModelName(model))
            throw new ArgumentException("Vyber nainštalovaný model.");
        IDisposable lease;
        lock (gate)
        {
            // The conflict check, the lease and the removing flag are set together under the lock,
            // so a pull cannot start in between.
            RequireIdle();
            lease = reserve(model);
            removing = true;
        }
        try
        {
            using (lease)
            {
                var before = await ReadModelsAsync(connection, ct);
                // An exact name match plus the digest the user saw guards against deleting a model
                // that was replaced or retagged since the list was shown.
                var installed = before.SingleOrDefault(item => item.Name == model);
                if (installed is null || !string.Equals(
                    installed.Digest, expectedDigest, StringComparison.OrdinalIgnoreCase))
                    throw new OllamaModelConflictException(
                        "model_inventory_changed", "Model sa medzitým zmenil. Obnov zoznam modelov.");
                await DeleteModel(connection, installed.Name, ct);
                // The result of the delete call is not trusted. The model list is read again and
                // must no longer contain the name in normalized form.
                var after = await ReadModelsAsync(connection, ct);
                if (after.Any(item => SameModel(item.Name, installed.Name)))
                    throw new OllamaModelConflictException(
                        "model_remove_unconfirmed",
                        "Ollama stále uvádza model v zozname. Obnov zoznam a skús odstránenie znova.");
            }
        }
        finally
        {
            // Cleared even when the read, the delete or the checks throw, so a failed removal does
            // not block later operations.
            lock (gate) removing = false;
        }
    }

    private async Task RunPullAsync(OllamaConnection connection, PullJob job, IDisposable lease)
    {
        // Starts as a failure. Only reaching the end of the try block marks success, so the early
        // return below keeps the specific error text.
        var status = "failed";
        var error = "Stiahnutie modelu sa nepodarilo dokončiť.";
        try
        {
            // Only queued becomes running. If Cancel already marked the job, the status stays and
            // the next line throws into the cancellation branch.
            lock (gate) if (job.View.Status == "queued") job.View = job.View with { Status = "running" };
            var ct = job.Cancellation.Token;
            ct.ThrowIfCancellationRequested();
            var model = job.View.Model;
            var before = await ReadModelsAsync(connection, ct);
            var existing = before.FirstOrDefault(item => SameModel(item.Name, model));
            // A model that is already installed skips the download and completes at once.
            if (existing is null)
            {
                await PullModel(connection, model, update => UpdateProgress(job, update), ct);
                lock (gate) job.View = job.View with { Phase = "checking" };
                var after = await ReadModelsAsync(connection, ct);
                if (!after.Any(item => SameModel(item.Name, model)))
                {
                    error = "Ollama po stiahnutí nepotvrdila model v lokálnom zozname.";
                    return;
                }
            }
            status = "completed";
            error = null;
        }
        catch (OperationCanceledException)
        {
            var cancelled = false;
            lock (gate)
                cancelled = job.View.Status == "cancelling" || lifetime.ApplicationStopping.IsCancellationRequested;
            // Cancellation by the user or by shutdown counts as cancelled. Any other cancellation
            // comes from the 12-hour job limit or the list deadline and is reported as a timeout
            // failure.
            status = cancelled ? "cancelled" : "failed";
            error = cancelled ? null
                : "Ollama nedokončila sťahovanie v časovom limite. Skús to znova.";
        }
        catch (HttpRequestException exception)
        {
            status = "failed";
            error = exception.StatusCode switch
            {
                HttpStatusCode.NotFound => "Ollama model alebo funkciu sťahovania nenašla.",
                HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable
                    => "Ollama je vyťažená. Skús sťahovanie zopakovať.",
                _ => "Ollama nepotvrdila sťahovanie modelu. Skontroluj službu a pripojenie."
            };
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or JsonException or IOException)
        {
            status = "failed";
            error = "Ollama nepotvrdila dokončenie. Skontroluj spojenie, voľné miesto na disku a skús to znova.";
        }
        catch (Exception exception)
        {
            // Unexpected errors are logged by type name only and keep the generic failure text set
            // at the start.
            logger?.LogWarning(
                "Ollama model download {JobId} failed with {ErrorType}.",
                job.View.Id, exception.GetType().Name);
        }
        finally
        {
            Task dispatch;
            // The lease release, the final snapshot and clearing pulling happen under one lock, so
            // a new pull cannot start before this job's final state is visible.
            lock (gate)
            {
                lease.Dispose();
                job.View = job.View with {
                    Status = status, Error = error,
                    Phase = status == "completed" ? "checking" : job.View.Phase };
                pulling = null;
                dispatch = job.CancellationDispatch;
            }
            try
            {
                // A cancellation begun by Cancel is awaited outside the lock before the source it
                // runs on is disposed.
                if (dispatch is not null) await dispatch;
            }
            finally
            {
                job.Cancellation.Dispose();
            }
        }
    }

    private void UpdateProgress(PullJob job, OllamaPullUpdate update)
    {
        lock (gate)
        {
            // Updates arriving after the job finished or once cancellation was requested are
            // dropped, so a late callback cannot overwrite the final view.
            if (!ReferenceEquals(pulling, job) || job.View.Status == "cancelling")
                return;
            // Progress is tracked per layer digest. Totals outside the accepted range are ignored,
            // and once 256 layers are known, new digests are skipped while known ones still
            // update.
            if (update.Digest is { } digest && update.TotalBytes is { } totalBytes
                && totalBytes is > 0 and <= MaxLayerBytes
                && (job.Layers.ContainsKey(digest) || job.Layers.Count < MaxTrackedLayers))
            {
                // Both values only grow. For example, a layer at 40 of 100 that reports 30 stays
                // at 40, and a report of 150 is clamped to the total.
                var previous = job.Layers.GetValueOrDefault(digest);
                var total = Math.Max(previous.Total, totalBytes);
                job.Layers[digest] = (total,
                    Math.Max(previous.Completed, Math.Clamp(update.CompletedBytes ?? 0, 0, total)));
            }
            // The service's final "success" status is shown as checking, because the installed
            // list is verified afterwards. The byte totals are sums over all tracked layers, and
            // they stay null until a layer is known.
            job.View = job.View with {
                Phase = update.Status == "success" ? "checking" : update.Status,
                TotalBytes = job.Layers.Count is 0 ? null
                    : job.Layers.Values.Sum(layer => layer.Total),
                CompletedBytes = job.Layers.Count is 0 ? null
                    : job.Layers.Values.Sum(layer => layer.Completed)
            };
        }
    }

    private async Task<IReadOnlyList<OllamaInstalledModel>> ReadModelsAsync(
        OllamaConnection connection, CancellationToken ct)
    {
        // The 12-second deadline is linked to the caller's token. When only the deadline fires,
        // callers see an OperationCanceledException while their own token is not cancelled.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        return await ListModels(connection, deadline.Token);
    }

    private void RequireIdle()
    {
        if (pulling is not null || removing)
            throw new OllamaModelConflictException("model_operation_in_progress",
                "Počkaj na dokončenie správy modelov.");
    }

    private PullJob FindJob(Guid id, long revision)
    {
        // A job from another settings revision is treated as not found.
        if (!jobs.TryGetValue(id, out var job) || job.View.Revision != revision)
            throw new KeyNotFoundException();
        return job;
    }

    private OllamaModelJobSnapshot ActiveFor(long revision) =>
        pulling?.View is { Revision: var current } job && current == revision ? job : null;

    private static OllamaConnection RequireEditableLocal(WindowsOllamaSettings.Snapshot profile)
    {
        if (!WindowsOllamaSettings.AllowsModelManagement(profile))
            throw new UnauthorizedAccessException();
        return profile.RequireConnection();
    }

    private static bool SameModel(string first, string second) =>
        OllamaModelOperations.NormalizeModelName(first)
            == OllamaModelOperations.NormalizeModelName(second);

    /// <summary>
    /// The first matching case wins. A 503 therefore maps to "busy" before the server-error check,
    /// and a missing status code maps to "unreachable" only when the error is not a
    /// secure-connection failure.
    /// </summary>
    private static string Diagnostic(Exception error) => error switch
    {
        OperationCanceledException => "timeout",
        HttpRequestException request when request.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            => "unauthorized",
        HttpRequestException request when request.HttpRequestError == HttpRequestError.SecureConnectionError
            => "certificate_error",
        HttpRequestException request when request.StatusCode is HttpStatusCode.TooManyRequests
            or HttpStatusCode.ServiceUnavailable
            => "busy",
        HttpRequestException request when request.StatusCode >= HttpStatusCode.InternalServerError
            => "server_error",
        HttpRequestException request when request.StatusCode is null => "unreachable",
        IOException => "unreachable",
        _ => "invalid_response"
    };

    private static readonly IReadOnlyList<OllamaCatalogModel> Catalog = Array.AsReadOnly<OllamaCatalogModel>([
        new("gpt-oss:20b", "GPT-OSS 20B", 14_000_000_000,
            "https://ollama.com/library/gpt-oss:20b"),
        new("qwen3:4b", "Qwen3 4B", 2_500_000_000,
            "https://ollama.com/library/qwen3:4b"),
        new("qwen3:8b", "Qwen3 8B", 5_200_000_000,
            "https://ollama.com/library/qwen3:8b")
    ]);

    /// <summary>
    /// The view is an immutable record, replaced with "with" under the gate, so readers always get
    /// a consistent snapshot.
    /// </summary>
    private sealed class PullJob(long revision, string model, CancellationToken stopping)
    {
        internal OllamaModelJobSnapshot View { get; set; } = new(
            Guid.NewGuid(), model, revision, "queued", "starting", null, null, null);
        internal CancellationTokenSource Cancellation { get; } = CreateCancellation(stopping);
        internal Task CancellationDispatch { get; set; }
        internal Dictionary<string, (long Total, long Completed)> Layers { get; } = [];

        /// <summary>
        /// The source cancels when the application stops or after 12 hours, whichever comes first.
        /// </summary>
        private static CancellationTokenSource CreateCancellation(CancellationToken stopping)
        {
            var source = CancellationTokenSource.CreateLinkedTokenSource(stopping);
            source.CancelAfter(TimeSpan.FromHours(12));
            return source;
        }
    }
}
