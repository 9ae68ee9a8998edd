/*
 * Turns a question about one private case into a stored chat turn with quoted evidence, and pages
 * back through stored turns. AskAsync first replays any stored turn with the same id. Otherwise it
 * runs the shared answer workflow on the opened case, using up to two recent same-scope turns as
 * context. It converts the result into statements with line-numbered quotes and appends it as
 * JSON. Asks are serialized per chat, model runs are serialized across all chats, and the write
 * happens under the caller's session lock after a final authorization check.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using Torveto.Local.Identity.Sqlite;

namespace Torveto.Local.Web;

internal sealed record EssChatQuote(string Path, int StartLine, int EndLine, string Text, string Warning);
internal sealed record EssChatStatement(string Text, IReadOnlyList<EssChatQuote> Quotes);
internal sealed record EssChatAnswer(DateTime CreatedUtc, string Model, string Status, IReadOnlyList<EssChatStatement> Statements);
internal sealed record EssChatTurn(Guid Id, string Question, EssChatAnswer Answer);
/// <summary>
/// Before is the sequence to pass back for the next older page, and is null when no older turns
/// exist.
/// </summary>
internal sealed record EssChatHistory(IReadOnlyList<EssChatTurn> Turns, long? Before);

// Private-case integration for the retained answer workflow. Eligibility,
// selection and chunking are inherited from AskWorkflow rather than copied
// into a parallel pipeline.
internal sealed class EssProjectChats
{
    private readonly IdentityStore identities;
    /// <summary>
    /// This lock comes from the caller and is held only around the final append.
    /// </summary>
    private readonly object sessionGate;
    private const int HistoryPage = 20;
    /// <summary>
    /// Only one model run at a time on this instance, whatever the chat.
    /// </summary>
    private readonly SemaphoreSlim inference = new(1, 1);
    /// <summary>
    /// Used as a set of chats with an ask in progress; the byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> running = new();

    public EssProjectChats(IdentityStore identities, object sessionGate)
        => (this.identities, this.sessionGate) = (identities, sessionGate);

    public EssChatHistory History(Guid user, Guid project, Guid chat, long? before)
    {
        // A null before passes this check, because the lifted comparison is false, and asks for
        // the newest page.
        if (before <= 0) throw new ArgumentException("Neplatná stránka histórie.");
        // One extra turn is read so that older history can be detected without a count. If 21 come
        // back, TakeLast drops the oldest and Before becomes page[0].Sequence; with 20 or fewer,
        // Before is null.
        var all = identities.ReadPrivateChatTurnsAs(user, project, chat, HistoryPage + 1, before);
        var page = all.TakeLast(HistoryPage).ToArray();
        return new(page.Select(Read).ToArray(), all.Count > HistoryPage ? page[0].Sequence : null);
    }

    public async Task<EssChatTurn> AskAsync(
        EssExportStore ess,
        Guid user,
        Guid account,
        Guid project,
        string caseId,
        Guid chat,
        Guid turn,
        string question,
        ILocalModel model,
        Action reauthorize,
        CancellationToken ct)
    {
        AskWorkflow.ValidateQuestion(question);
        question = question.Trim();
        // A second ask on the same chat fails at once instead of queueing behind the first.
        if (!running.TryAdd(chat, 0)) throw new PrivateChatChangedException();
        try
        {
            var existing = identities.FindPrivateChatTurnAs(user, project, chat, turn);
            // A retry with the same turn id returns the stored answer without running the model,
            // but only if the question and model match.
            if (existing is not null) return VerifyReplay(existing, question, model.ModelName);
            await inference.WaitAsync(ct);
            try
            {
                // Authorization is checked again at each later step, because the wait for the
                // semaphore and the model run can both be long.
                reauthorize();
                var history = identities.ReadPrivateChatTurnsAs(user, project, chat, 2);
                var projectRoot = ess.OpenProject(account, caseId, ct).Project;
                if (projectRoot is null || projectRoot.Documents.Count == 0)
                    throw new ArgumentException("Spis zatiaľ nemá listinu s vyhľadateľným textom.");

                // Include the private-case scope.
                var scope = $"{account:N}:{caseId}:{ChatStore.ScopeKey(projectRoot, null)}";
                // Walks newest first and stops at the first turn from another scope or with no
                // statements. Only that unbroken recent run becomes context, cut to 350 and 600
                // characters and restored to chronological order.
                var continuity = history
                    .Reverse()
                    .TakeWhile(entry => entry.Scope == scope)
                    .Select(Read)
                    // Failed or unsupported turns establish no factual context.
                    .TakeWhile(entry => entry.Answer.Statements.Count > 0)
                    .Select(entry => new ConversationTurn(
                        Limit(entry.Question, 350),
                        Limit(string.Join(" ", entry.Answer.Statements.Select(statement => statement.Text)), 600)))
                    .Reverse()
                    .ToArray();

                reauthorize();
                var result = await AskWorkflow.RunAsync(
                    projectRoot, project.ToString("N"), question, model, top: 8, ct, conversation: continuity);
                var answer = ToChatAnswer(result);
                var json = JsonSerializer.Serialize(answer, LocalStore.Json);
                lock (sessionGate)
                {
                    // Checked inside the lock so that a request cancelled during inference writes
                    // nothing.
                    ct.ThrowIfCancellationRequested();
                    reauthorize();
                    var inserted = identities.AppendPrivateChatTurnAs(
                        user,
                        project,
                        chat,
                        turn,
                        history.LastOrDefault()?.Sequence ?? 0,
                        question,
                        scope,
                        json);
                    // The stored record must carry this question and model, or the call throws.
                    return VerifyReplay(inserted, question, model.ModelName);
                }
            }
            finally { inference.Release(); }
        }
        finally { running.TryRemove(chat, out _); }
    }

    private static EssChatTurn VerifyReplay(PrivateChatRecord record, string question, string model)
    {
        var turn = Read(record);
        if (turn.Question != question || turn.Answer.Model != model) throw new PrivateChatChangedException();
        return turn;
    }

    private static EssChatTurn Read(PrivateChatRecord record)
    {
        var answer = JsonSerializer.Deserialize<EssChatAnswer>(record.Payload, LocalStore.Json) ??
            throw new InvalidDataException("História chatu nemá platný formát.");
        return new(record.Id, record.Question, answer);
    }

    private static EssChatAnswer ToChatAnswer(AskResult answer)
    {
        // ToDictionary throws on duplicate cited ids. A quote whose SourceId is not cited throws
        // at the lookup below.
        var cited = answer.Sources.Where(source => source.Cited).ToDictionary(source => source.Id, StringComparer.Ordinal);
        var statements = answer.Statements.Select(statement => new EssChatStatement(
            statement.Text,
            (statement.Evidence ?? []).Select(quote =>
            {
                var source = cited[quote.SourceId];
                // The passage's start line plus the newlines before the quote. For example,
                // StartLine 40 with two newlines before StartIndex gives 42, and one newline
                // inside the quote makes EndLine 43.
                var start = source.Passage.StartLine +
                    source.Passage.Text.AsSpan(0, quote.StartIndex).Count('\n');
                return new EssChatQuote(
                    source.Passage.RelativePath,
                    start,
                    start + quote.Text.AsSpan().Count('\n'),
                    quote.Text,
                    source.Warning);
            }).ToArray())).ToArray();
        return new(answer.CreatedUtc, answer.Model, answer.Status, statements);
    }

    /// <summary>
    /// Keeps the first length characters and adds no marker.
    /// </summary>
    private static string Limit(string text, int length)
        => text.Length <= length ? text : text[..length];
}
