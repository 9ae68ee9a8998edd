/*
 * The question run of JobQueue and the read of the local model's context window. A question waits
 * for the gpu slot, reopens the prepared project, takes the chat's recent turns in the same
 * document scope, resolves timeline events and selected user facts, and answers through the
 * workflow its mode names (search, batch over the selection, or whole documents), or from the
 * metadata alone when no model was chosen. The answer goes into the chat, or into the legacy
 * history for a question outside any chat; a failure is recorded on the chat turn as well.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

sealed partial class JobQueue
{
    /// <summary>
    /// Runs one queued question from start to end. It holds the gpu slot while it reopens the
    /// project, gathers chat context, timeline events and user facts, and picks a workflow by model
    /// and mode. It then stores the result in the chat or in history. Every failure ends in the
    /// local Fail, which sets the job's state and message.
    /// </summary>
    private async Task RunAsync(
        AskJob job, WebProject project, string modelName, int top,
        SelectedDocument[]? selection, string mode,
        WindowsOllamaSettings.Snapshot? profile, QueuedTimeline? timelineQuestion,
        UserKnowledgeAskSelection? knowledgeQuestion)
    {
        // The linked source stops the run when either the job is cancelled or the application is
        // stopping; the first catch tells those two apart from any other cancellation by checking
        // both sources directly.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            job.Cancellation.Token, lifetime.ApplicationStopping);
        // This ceiling cancels only the linked source, so it reaches the first catch and is
        // reported as a model timeout, not as a stop.
        cancellation.CancelAfter(TimeSpan.FromHours(4));
        var ct = cancellation.Token;
        // Declared outside the try so that Fail can still record the chat turn; a failure before
        // the scope is known records it with an empty key and no documents.
        string scopeKey = "";
        ProjectDocument[] scopeDocuments = [];
        // Set only after WaitAsync returns, so a wait cancelled before it got the slot does not
        // release a slot it never held.
        var entered = false;
        try
        {
            await gpu.WaitAsync(ct); entered = true;
            job.Update("running", "Hľadám relevantné pasáže…");
            var paths = store.PathsFor(project);
            // The project may have changed since the job was queued; this message reaches the user
            // through the InvalidOperationException catch.
            if (!ProjectInitializer.GetStatus(paths).Initialized)
                throw new InvalidOperationException("Projekt sa zmenil. Inicializuj ho znovu.");
            // Times the reopening and context gathering; the total goes into each workflow's
            // performance figures as scanMs.
            var scan = Stopwatch.StartNew();
            var memory = ProjectMemory.OpenPrepared(paths, out TxtProject prepared, ct);
            // The same key is passed to both Context and Append, tying the chat's turns to this
            // document scope; a null selection is keyed as an empty one.
            scopeKey = ChatStore.ScopeKey(prepared, selection ?? []);
            var ids = DocumentFiltering.ValidateSelection(prepared, selection);
            // A null ids means no restriction, so every prepared document is in scope.
            scopeDocuments = [.. prepared.Documents.Where(d => ids is null || ids.Contains(d.Id))];
            var conversation = job.ChatId is null
                ? null
                : chats.Context(project.Id, job.ChatId, scopeKey, prepared);
            var events = timelineQuestion is null
                ? null
                : ResolveTimelineQuestions(project, timelineQuestion, ct);
            var facts = knowledgeQuestion is null
                ? null
                : UserKnowledgeQuestion.Resolve(
                    ReadUserFactsInScope(project, memory.ProjectId, selection), knowledgeQuestion);
            var scanMs = scan.Elapsed.TotalMilliseconds;
            AskResult? result;
            // A blank model name selects the metadata-only answer; when it finds nothing, the
            // ArgumentException message is shown to the user by its catch.
            if (string.IsNullOrWhiteSpace(modelName))
                result = MetadataAnswerWorkflow.TryAnswer(prepared, memory.ProjectId, job.Question, selection, scanMs)
                    ?? throw new ArgumentException("Bez modelu sa nepodarilo jednoznačne určiť dokument alebo dostupný údaj v metadátach.");
            else
            {
                // An injected factory takes precedence over Ollama; the as-cast gives null for a
                // model that is not disposable, and using skips a null.
                var model = ChatModelFactory?.Invoke(modelName) ?? CreateOllama(modelName, profile);
                using var owned = model as IDisposable;
                // Batch mode without a selection runs over all prepared documents.
                if (mode == "batch")
                    result = await BatchWorkflow.RunAsync(prepared, memory.ProjectId, job.Question, model, top,
                        selection ?? AllDocuments(prepared), ct, job.Progress, scanMs, conversation);
                else if (mode == "whole")
                {
                    // When the window or digest cannot be confirmed, context is null, so the
                    // whole-document workflow is skipped and the oversize workflow receives a null
                    // context; if both return null, the user is asked to select fewer documents.
                    var context = await ReadLocalContextAsync(modelName, profile, ct);
                    result = (context is null ? null : await WholeDocumentChatWorkflow.TryRunAsync(
                            prepared, memory.ProjectId, job.Question, model, model, context, selection!, ct,
                            job.Progress, scanMs, conversation, facts))
                        ?? await OversizeChatWorkflow.TryRunAsync(prepared, memory.ProjectId, job.Question,
                            model, model, context, selection!, ct, job.Progress, scanMs, conversation, facts)
                        ?? throw new InvalidOperationException(
                            "Vybrané dokumenty sa nezmestia do kontextu modelu. Označ menej dokumentov alebo použi vyhľadávanie.");
                }
                else
                    result = await AskWorkflow.RunAsync(prepared, memory.ProjectId, job.Question, model, top, ct,
                        job.Progress, scanMs, selection, conversation: conversation, userFacts: facts,
                        timelineEvents: events, requireAllUserFacts: facts is { Length: > 0 });
            }
            // A cancellation that arrives after the workflow returned still stops the run here,
            // before anything is written to history or the chat.
            ct.ThrowIfCancellationRequested();
            var item = new HistoryItem(job.Id, DateTime.UtcNow, job.Question, result);
            // Without a chat, the answer goes to the legacy history; the last argument tells
            // Append whether the whole project was in scope.
            if (job.ChatId is null) store.Save(project.Id, item);
            else chats.Append(project.Id, job.ChatId, item, scopeKey, scopeDocuments, ids is null);
            job.Complete(item);
        }
        catch (OperationCanceledException) when (!job.Cancellation.IsCancellationRequested
            && !lifetime.ApplicationStopping.IsCancellationRequested)
        { Fail("failed", "Ollama neodpovedala v časovom limite."); }
        catch (OperationCanceledException) { Fail("cancelled", "Spracovanie bolo zastavené."); }
        catch (HttpRequestException) { Fail("failed", "Lokálna Ollama je nedostupná."); }
        catch (ModelOutputException) { Fail("failed", "Model nevrátil očakávaný formát."); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or IOException or UnauthorizedAccessException or KeyNotFoundException)
        { Fail("failed", ex is KeyNotFoundException ? "Projekt alebo chat už neexistuje." : ex.Message); }
        catch { Fail("failed", "Otázku sa nepodarilo spracovať."); }
        finally { if (entered) gpu.Release(); }

        // The chat keeps the failed turn so the question is not lost; a chat that can no longer be
        // written leaves only the job's state.
        void Fail(string state, string message)
        {
            try
            {
                // Only chat questions get a failed turn; write errors of the listed kinds are
                // swallowed so that the job state below is still set.
                if (job.ChatId is not null)
                    chats.AppendStatus(project.Id, job.ChatId, job.Id, job.Question, state,
                        scopeKey, scopeDocuments, selection is not { Length: > 0 });
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException
                or KeyNotFoundException or UnauthorizedAccessException) { }
            job.Update(state, message);
        }
    }

    /// <summary>
    /// Reads the model's context window from Ollama (api/show) and its digest (api/tags). Null when
    /// Ollama reports neither, so whole-document work is not confirmed and passages are used.
    /// </summary>
    private async Task<OllamaResearchContext?> ReadLocalContextAsync(
        string model, WindowsOllamaSettings.Snapshot? profile, CancellationToken ct)
    {
        // When a factory is set, it replaces both Ollama calls entirely.
        if (LocalContextFactory is not null) return await LocalContextFactory(model, ct);
        // The profile's connection is used when one is given; otherwise the connection comes from
        // the environment.
        var connection = profile?.RequireConnection() ?? OllamaConnection.ReadEnvironment();
        using var client = connection.CreateClient(TimeSpan.FromSeconds(20));
        using var show = await (await client.PostAsJsonAsync("api/show", new { model }, ct))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonDocument>(ct);
        using var tags = await client.GetFromJsonAsync<JsonDocument>("api/tags", ct);
        // Takes the first numeric property ending in ".context_length", so "llama.context_length":
        // 32768 gives 32768; a missing or non-object model_info gives 0.
        var contextTokens = show?.RootElement.TryGetProperty("model_info", out var info) == true
            && info.ValueKind == JsonValueKind.Object
            ? info.EnumerateObject().Where(p => p.Name.EndsWith(".context_length", StringComparison.Ordinal)
                && p.Value.ValueKind == JsonValueKind.Number).Select(p => p.Value.GetInt32()).FirstOrDefault()
            : 0;
        // Only a local tag whose name equals the model name exactly supplies the digest.
        var digest = tags is null ? null : OllamaClient.GetLocalModelTags(tags.RootElement)
            .Where(tag => tag.Name == model)
            .Select(tag => tag.Entry.TryGetProperty("digest", out var d) ? OllamaClient.NormalizeDigest(d.GetString()) : null)
            .FirstOrDefault();
        // A window of 4096 tokens or less returns null, as does a model with no matching local
        // tag; for example, 8192 with a digest goes on.
        if (contextTokens <= 4096 || digest is null) return null;
        // show is non-null here because a window above 4096 could only come from it; a missing
        // template becomes an empty string.
        var template = show!.RootElement.TryGetProperty("template", out var t) && t.ValueKind == JsonValueKind.String
            ? t.GetString()! : "";
        // The fourth argument is a quarter of the window, capped at 4096: 8192 gives 2048, and
        // 32768 gives 4096.
        return new OllamaResearchContext(model, digest, contextTokens, Math.Min(4096, contextTokens / 4),
            template, "", connection.Address?.ToString() ?? "");
    }
}
