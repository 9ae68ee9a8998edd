/*
 * Holds the mutable state of one background job behind a single lock. Workers push status, phase
 * progress and results through the Update, Set… and Finish… methods, and polling clients read a
 * consistent copy through Snapshot. Cancel sets a flag and fires the token. After that, progress
 * setters are ignored, and FinishPreparation, FinishResearch and CompleteKnowledge turn a
 * completed outcome into cancelled. Research progress also runs a stopwatch that feeds the
 * remaining-time estimates.
 */
using System.Diagnostics;

namespace Torveto.Local.Web;

internal sealed class AskJob
{
    private readonly KnowledgeRebuildPlan? knowledgePlan;
    /// <summary>
    /// Guards every mutable field below. Cancel re-enters it through Finished, which works because
    /// C# locks are re-entrant.
    /// </summary>
    private readonly object gate = new();
    private string status = "queued";
    private string message;
    private HistoryItem? result;
    private KnowledgeResult? knowledgeResult;
    private KnowledgeProgress? knowledgeProgress;
    private PreparationProgress? preparationProgress;
    private object? preparationResult;
    /// <summary>
    /// Set only by Cancel and never cleared. It turns later progress updates into no-ops and
    /// decides whether a finish is recorded as cancelled.
    /// </summary>
    private bool cancellationRequested;
    private ResearchPlan? researchPlan;
    private ResearchResult? researchResult;
    private ResearchProgress? researchProgress;
    /// <summary>
    /// Started by the first research progress update and stopped in FinishResearch. Its elapsed
    /// time drives both the reported elapsed seconds and the remaining-time estimate.
    /// </summary>
    private readonly Stopwatch researchClock = new();

    public AskJob(string id, string projectId, string question, string? chatId = null, string kind = "question", KnowledgeRebuildPlan? knowledgePlan = null, string? requestFingerprint = null)
    {
        this.knowledgePlan = knowledgePlan;
        Id = id;
        ProjectId = projectId;
        Question = question;
        ChatId = chatId;
        Kind = kind;
        RequestFingerprint = requestFingerprint;
        Cancellation = new CancellationTokenSource();
        // Knowledge jobs get a longer initial waiting message than the other kinds.
        message = kind == "knowledge"
            ? "Čaká na lokálny model. Po načítaní zdrojov sa zobrazia počty dokumentov a pasáží."
            : "Čaká na lokálny model.";
    }

    public string Id { get; }
    public string ProjectId { get; }
    public string Question { get; }
    public string? ChatId { get; }
    public string Kind { get; }
    internal string? RequestFingerprint { get; }
    public CancellationTokenSource Cancellation { get; }

    public bool Finished
    {
        get
        {
            lock (gate)
            {
                // Any other status, including queued and running, counts as still active.
                return status is "completed" or "failed" or "cancelled";
            }
        }
    }

    public void Update(string state, string text)
    {
        lock (gate)
        {
            status = state;
            // After a knowledge job is cancelled, a further running update still changes the
            // status but keeps the stop message set by Cancel.
            if (Kind != "knowledge" || !cancellationRequested || state != "running")
            {
                message = text;
            }
        }
    }

    public void Progress(string text)
    {
        lock (gate)
        {
            if (cancellationRequested) return;
            message = text;
        }
    }

    public void Complete(HistoryItem item)
    {
        lock (gate)
        {
            result = item;
            status = "completed";
            message = "Dokončené.";
        }
    }

    public void SetPreparationProgress(PreparationProgress value)
    {
        lock (gate)
        {
            // Once cancellation is requested, late phase reports are dropped so they cannot
            // replace the stop message.
            if (cancellationRequested) return;
            preparationProgress = value;
            message = value.Phase switch
            {
                "archives" => "Pripravujem obsah archívov…",
                "documents" => "Pripravujem text dokumentov…",
                _ => "Overujem pripravené dokumenty…"
            };
        }
    }

    public void FinishPreparation(string state, string text, object? value = null)
    {
        lock (gate)
        {
            preparationResult = value;
            // A worker that ends normally after a cancel request is recorded as cancelled; failed
            // and other states pass through unchanged.
            status = cancellationRequested && state == "completed" ? "cancelled" : state;
            message = status == "cancelled"
                ? "Príprava bola zastavená. Uložené texty zostávajú dostupné; prípravu možno spustiť znova."
                : text;
        }
    }

    public void SetKnowledgeProgress(KnowledgeProgress value)
    {
        lock (gate)
        {
            if (cancellationRequested) return;
            knowledgeProgress = value;
            message = value.Phase switch
            {
                "generating" => "Čakám na návrh lokálneho modelu…",
                "reviewing" => "Čakám na kontrolu opory lokálnym modelom…",
                "saving" => "Overujem zdroj a ukladám dokončenú pasáž…",
                "completed" => "Overujem dokončené výsledky…",
                _ => "Pripravujem spracovanie dokumentov…"
            };
        }
    }

    public void BeginKnowledgeSummary()
    {
        lock (gate)
        {
            status = "running";
            message = "Zastavujem alebo ukončujem spracovanie, overujem uložené výsledky…";
            // Phase and start time are swapped only when progress already exists; a job with no
            // progress yet keeps null.
            if (knowledgeProgress != null)
            {
                knowledgeProgress = knowledgeProgress.Value with { Phase = "summarizing", PhaseStartedUtc = DateTime.UtcNow };
            }
        }
    }

    public void FinishKnowledge(string state, string text, KnowledgeResult? item)
    {
        lock (gate)
        {
            knowledgeResult = item;
            // Without a result, the progress is cleared rather than left at its last phase.
            knowledgeProgress = item == null ? null : KnowledgeWorkflow.Summarize(item, state);
            status = state;
            message = text;
        }
    }

    public void CompleteKnowledge(KnowledgeResult item)
    {
        lock (gate)
        {
            // Unlike FinishKnowledge, the final state here comes from the cancel flag, so a
            // cancelled build whose planned passages all finished is still reported as cancelled.
            var state = cancellationRequested ? "cancelled" : "completed";
            var text = cancellationRequested
                ? "Tvorba bola zastavená. Uložený stav je overený; všetky plánované pasáže sa medzitým dokončili."
                : "Knowledge je pripravená na kontrolu.";
            knowledgeResult = item;
            knowledgeProgress = KnowledgeWorkflow.Summarize(item, state);
            status = state;
            message = text;
        }
    }

    public object Snapshot()
    {
        lock (gate)
        {
            // The anonymous object is built inside the lock so all fields come from the same
            // moment. serverTimeUtc lets clients measure phase start times against the server
            // clock.
            return new
            {
                Id,
                ProjectId,
                ChatId,
                Question,
                Kind,
                status,
                message,
                result,
                knowledgeResult,
                knowledgeProgress,
                knowledgePlan,
                preparationProgress,
                preparationResult,
                researchPlan,
                researchResult,
                researchProgress = ResearchProgressSnapshot(),
                serverTimeUtc = DateTime.UtcNow
            };
        }
    }

    public void Cancel()
    {
        lock (gate)
        {
            // Cancelling a finished job does nothing, so the token is not fired and the final
            // message is kept.
            if (Finished) return;
            cancellationRequested = true;
            if (Kind == "knowledge" && knowledgeProgress != null)
            {
                knowledgeProgress = knowledgeProgress.Value with { Phase = "summarizing", PhaseStartedUtc = DateTime.UtcNow };
            }
            message = Kind == "knowledge"
                ? "Zastavujem tvorbu a pripravujem overenie uložených výsledkov…"
                : "Zastavujem spracovanie…";
            // The flag and message are set before the token fires, so any progress the worker
            // reports in response is already ignored.
            Cancellation.Cancel();
        }
    }

    /// <summary>
    /// Reads researchProgress and the stopwatch without taking the lock; Snapshot calls it while
    /// holding gate. Elapsed time is refreshed on each read, so polling shows a running clock
    /// between updates.
    /// </summary>
    internal ResearchProgress? ResearchProgressSnapshot()
    {
        return researchProgress == null
            ? null
            : researchProgress.Value with { ElapsedSeconds = researchClock.Elapsed.TotalSeconds };
    }

    internal void SetResearchPlan(ResearchPlan plan)
    {
        lock (gate)
        {
            researchPlan = plan;
        }
    }

    internal void SetResearchProgress(ResearchProgress value)
    {
        lock (gate)
        {
            if (cancellationRequested) return;
            if (!researchClock.IsRunning) researchClock.Start();
            // Clamped at zero so a completed count above the total never gives a negative
            // estimate.
            var remainingUnits = Math.Max(0, value.UnitsTotal - value.UnitsCompleted);
            // Average time per finished unit; it stays unknown until at least one unit is done.
            double? secondsPerUnit = value.UnitsCompleted <= 0
                ? null
                : researchClock.Elapsed.TotalSeconds / value.UnitsCompleted;
            var cloud = researchPlan?.Cloud;
            // The range is remaining units times the average time per unit, scaled by 0.7 and 1.5.
            // For example, 4 of 10 units done after 80 seconds gives 20 seconds per unit, and 6
            // remaining units give 84 to 180 seconds. Before any unit finishes, the cloud plan's
            // SecondsMin and SecondsMax are used, or null when there is no cloud plan.
            researchProgress = value with
            {
                ElapsedSeconds = researchClock.Elapsed.TotalSeconds,
                RemainingSecondsMin = secondsPerUnit.HasValue
                    ? remainingUnits * secondsPerUnit.Value * 0.7
                    : cloud == null ? null : (double)cloud.SecondsMin,
                RemainingSecondsMax = secondsPerUnit.HasValue
                    ? remainingUnits * secondsPerUnit.Value * 1.5
                    : cloud == null ? null : (double)cloud.SecondsMax
            };
            message = value.Phase switch
            {
                "generating" => researchPlan?.Cloud == null
                    ? "Pripravujem obsahové profily lokálnym modelom…"
                    : "Cloudový model pripravuje obsahové profily…",
                "generating_section" => "Spracúvam časť dokumentu…",
                "reviewing" => "Kontrolujem oporu profilov v dokumentoch…",
                "synthesizing" => "Spájam overené zistenia z častí dokumentu…",
                "saving" => "Overujem zdroje a ukladám výsledky…",
                _ => "Pripravujem obsahový rešerš…"
            };
        }
    }

    internal void FinishResearch(string state, string text, ResearchResult? value)
    {
        lock (gate)
        {
            researchResult = value;
            // Stopping the clock freezes the elapsed time that later snapshots report.
            researchClock.Stop();
            status = cancellationRequested && state == "completed" ? "cancelled" : state;
            message = status == "cancelled"
                ? "Rešerš bol zastavený. Uložené výsledky zostávajú dostupné; pred pokračovaním obnov plán."
                : text;
            // Only completed runs with a local context add a note counting the planned documents
            // whose status is too_large.
            if (status == "completed" && researchPlan?.LocalContext != null)
            {
                var skipped = researchPlan.Documents.Count(document => document.Status == "too_large");
                if (skipped > 0)
                {
                    message += $" Počet dokumentov vynechaných pre limit kontextu: {skipped}.";
                }
            }
        }
    }
}
