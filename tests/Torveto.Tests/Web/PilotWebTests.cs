/*
 * The pilot web program (Torveto.Local.Web) as a user reaches it: the program is started as a process on a free
 * loopback port with its own data folder, the model stand-in and the support stand-in, and every
 * call goes through its HTTP pipeline with the session token, as the page makes it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;

public sealed class PilotServer : IDisposable
{
    private readonly Process process;
    private readonly ModelStandIn model = new();
    public SupportStandIn Support { get; } = new();

    public PilotServer()
    {
        // Releases a free loopback port for the web program to bind, in the same way as
        // ModelStandIn.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The web program's dll path comes from assembly metadata under the key "TorvetoWebDll".
        var dll = typeof(PilotServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "TorvetoWebDll").Value!;
        var start = new ProcessStartInfo("dotnet", [dll]) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["TORVETO_WEB_PORT"] = Port.ToString();
        start.Environment["TORVETO_LOCAL_DATA_DIR"] = CoreSamples.NewFolder();
        start.Environment["TORVETO_LOCAL_OLLAMA_PORT"] = model.Port.ToString();
        start.Environment["TORVETO_LOCAL_SUPPORT_URL"] = $"http://127.0.0.1:{Support.Port}";
        process = Process.Start(start)!;
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}") };
        // Retries /api/session until it returns JSON with a token. A refused connection or an
        // error status arrives from .Result wrapped in an AggregateException and is retried up to
        // 150 times, about 15 s. After that the exception escapes.
        for (var attempt = 0; ; attempt++)
        {
            try { Token = Http.GetFromJsonAsync<JsonElement>("/api/session").Result.GetProperty("token").GetString()!; break; }
            catch (AggregateException) when (attempt < 150) { Thread.Sleep(100); }
        }
        // Every later request from Http carries the token as a default header.
        Http.DefaultRequestHeaders.Add("X-Torveto-Local-Token", Token);
    }

    public int Port { get; }
    public string Token { get; }
    public HttpClient Http { get; }

    public void Dispose()
    {
        process.Kill(true);
        process.Dispose();
        model.Dispose();
        Support.Dispose();
    }
}

/// <summary>The support stand-in (stubs/SupportStub) on a free loopback port, keeping messages in Folder.</summary>
public sealed class SupportStandIn : IDisposable
{
    private readonly Process process;

    public SupportStandIn()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var dll = typeof(SupportStandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "SupportStubDll").Value!;
        process = Process.Start(new ProcessStartInfo("dotnet", [dll, Port.ToString(), Folder]) { RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            // Wait returns on any HTTP answer, even an error status. Only a failed connection,
            // which arrives as an AggregateException, is retried.
            try { http.GetAsync($"http://127.0.0.1:{Port}/api/local/v2/support/feedback/capabilities").Wait(); break; }
            catch (AggregateException) when (attempt < 100) { Thread.Sleep(100); }
        }
    }

    public int Port { get; }
    /// <summary>
    /// A fresh folder for each server. The feedback test expects exactly one file in it.
    /// </summary>
    public string Folder { get; } = CoreSamples.NewFolder();

    public void Dispose()
    {
        process.Kill(true);
        process.Dispose();
    }
}

/// <summary>
/// xUnit gives every test in this class the same PilotServer, so all the projects these tests
/// create live in one running program.
/// </summary>
public sealed class PilotWebTests(PilotServer server) : IClassFixture<PilotServer>
{
    /// <summary>
    /// The lease names a landlord. AssertQuotesLease checks that the answer's quote contains the
    /// landlord's name.
    /// </summary>
    private const string Lease = "Nájomná zmluva\nPrenajímateľ: Ján Novák, bytom Hlavná 1, Trnava.\nNájomca: Peter Malý, bytom Dlhá 5, Nitra.\nNájomné je 500 eur mesačne.\n";
    private const string Letter = "Vážený pán Malý,\npripomíname Vám splatnosť nájomného za marec 2024.\n";
    /// <summary>
    /// Delegates to the server's client, which already carries the base address and the token
    /// header.
    /// </summary>
    private HttpClient Http => server.Http;

    private async Task<JsonElement> Send(HttpStatusCode expected, string path, object? body = null)
    {
        // Sends a GET when there is no body and a JSON POST otherwise.
        using var response = body is null ? await Http.GetAsync(path) : await Http.PostAsJsonAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        // On a wrong status the failure message shows the path, the numeric status and the
        // response body.
        Assert.True(response.StatusCode == expected, $"{path}: {(int)response.StatusCode} {text}");
        // An empty body returns a default JsonElement. Clone makes the returned element
        // independent of the parsed document.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    private Task<JsonElement> Get(string path) => Send(HttpStatusCode.OK, path);

    /// <summary>Polls a job until it ends and returns its last snapshot.</summary>
    private async Task<JsonElement> Finish(string project, JsonElement job)
    {
        // Polls every 100 ms while the job is "queued" or "running", at most 600 times (about 60
        // s). Each poll replaces job with the newest snapshot.
        for (var i = 0; i < 600 && job.GetProperty("status").GetString() is "queued" or "running"; i++)
        {
            await Task.Delay(100);
            job = await Get($"/api/projects/{project}/jobs/{job.GetProperty("id").GetString()}");
        }
        // Any end other than "completed", or a job still running after the last poll, fails the
        // test with the job's message.
        Assert.True(job.GetProperty("status").GetString() == "completed", job.GetProperty("message").GetString());
        return job;
    }

    /// <summary>A new project over a fresh case folder, optionally prepared.</summary>
    private async Task<string> Project(bool prepare = true)
    {
        var folder = CoreSamples.NewFolder();
        File.WriteAllText(Path.Combine(folder, "zmluva.txt"), Lease);
        File.WriteAllText(Path.Combine(folder, "list.txt"), Letter);
        // The project is created with 200 OK. Preparation is accepted with 202 and then waited for
        // through Finish.
        var id = (await Send(HttpStatusCode.OK, "/api/projects", new { folder, name = "Prípad" })).GetProperty("id").GetString()!;
        if (prepare) await Finish(id, await Send(HttpStatusCode.Accepted, $"/api/projects/{id}/preparation", new { }));
        return id;
    }

    private static void AssertQuotesLease(JsonElement answer)
    {
        // Reads the first evidence text of the first statement, which must be a verbatim part of
        // the lease.
        var statement = answer.GetProperty("statements")[0];
        var quote = statement.GetProperty("evidence")[0].GetProperty("text").GetString()!;
        Assert.Contains(quote, Lease);
        Assert.Contains("Ján Novák", quote);
    }

    [Fact]
    public async Task Page_and_session_are_open_but_every_other_call_needs_token_host_and_origin()
    {
        // The page and app.js are served without the token, and the script itself mentions the
        // token header.
        Assert.Contains("app.js", await Http.GetStringAsync("/"));
        Assert.Contains("X-Torveto-Local-Token", await Http.GetStringAsync("/app.js"));
        await Get("/api/projects");
        // Builds a GET to /api/projects from a single change to the request. Http's default
        // headers still apply unless the change sets that same header.
        async Task<HttpStatusCode> Call(Action<HttpRequestMessage> change)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/projects");
            change(request);
            using var response = await Http.SendAsync(request);
            return response.StatusCode;
        }
        // A token set on the request takes the place of the default one, so only the wrong value
        // "00" is sent and the call is forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, await Call(r => r.Headers.Add("X-Torveto-Local-Token", "00")));
        Assert.Equal(HttpStatusCode.Forbidden, await Call(r => r.Headers.Host = "localhost:" + server.Port));
        // A foreign Origin header is forbidden even with the right token.
        Assert.Equal(HttpStatusCode.Forbidden, await Call(r => r.Headers.Add("Origin", "http://evil.example")));
        using var bare = new HttpClient { BaseAddress = Http.BaseAddress };
        // A client with no token header is forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await bare.GetAsync("/api/projects")).StatusCode);
        // A new process start gives a new token; the session read needs none.
        Assert.Equal(server.Token, (await bare.GetFromJsonAsync<JsonElement>("/api/session")).GetProperty("token").GetString());
    }

    [Fact]
    public async Task A_prepared_project_answers_a_question_with_a_verbatim_quote_and_keeps_it_as_a_chat()
    {
        var id = await Project();
        var detail = await Get($"/api/projects/{id}");
        // Preparation covered both files in the case folder.
        Assert.Equal(2, detail.GetProperty("preparedDocuments").GetInt32());
        // The question job is accepted and then waited for. Its result carries the answer.
        var job = await Finish(id, await Send(HttpStatusCode.Accepted, $"/api/projects/{id}/jobs",
            new { question = "Kto je prenajímateľ?", model = "qwen3:4b" }));
        var answer = job.GetProperty("result").GetProperty("answer");
        Assert.Equal("answered", answer.GetProperty("status").GetString());
        AssertQuotesLease(answer);
        // The answered question outside a chat becomes a one-turn chat of its own.
        var chats = await Get($"/api/projects/{id}/chats");
        // chats[0] is the chat this question created, titled with the question.
        Assert.Equal("Kto je prenajímateľ?", chats[0].GetProperty("title").GetString());
    }

    [Fact]
    public async Task A_first_question_creates_its_chat_and_fills_the_turn()
    {
        var id = await Project();
        // The client chooses the new chat's id, here a GUID in "N" format.
        var chat = Guid.NewGuid().ToString("N");
        await Finish(id, await Send(HttpStatusCode.Accepted, $"/api/projects/{id}/chats/first-question",
            new { question = "Kto je prenajímateľ?", model = "qwen3:4b", chatId = chat }));
        // The chat's first turn holds the job's completed answer.
        var turn = (await Get($"/api/projects/{id}/chats/{chat}")).GetProperty("turns")[0];
        Assert.Equal("completed", turn.GetProperty("status").GetString());
        AssertQuotesLease(turn.GetProperty("answer"));
    }

    [Theory]
    [InlineData(false, "/jobs", HttpStatusCode.Conflict, "inicializuj")]
    [InlineData(true, "/jobs", HttpStatusCode.BadRequest, "Otázka")]
    [InlineData(true, "/chats/first-question", HttpStatusCode.BadRequest, "ID nového chatu")]
    public async Task Questions_are_refused_with_a_slovak_reason(bool prepared, string route, HttpStatusCode code, string message)
    {
        // The rows: an unprepared project refuses the question with 409; a prepared one refuses an
        // empty question with 400; first-question refuses the chat id "x" with 400. Each error
        // text must contain the row's Slovak fragment.
        var id = await Project(prepared);
        var error = await Send(code, $"/api/projects/{id}{route}",
            new { question = prepared ? "" : "Kto je prenajímateľ?", model = "qwen3:4b", chatId = "x" });
        Assert.Contains(message, error.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Research_plan_and_job_build_profiles_that_the_read_and_timeline_report()
    {
        var id = await Project();
        // The plan counts both prepared documents. Its fingerprint must go with the job that
        // builds it.
        var plan = await Send(HttpStatusCode.OK, $"/api/projects/{id}/research/plan", new { model = "qwen3:4b" });
        Assert.Equal(2, plan.GetProperty("includedDocuments").GetInt32());
        await Finish(id, await Send(HttpStatusCode.Accepted, $"/api/projects/{id}/research/jobs",
            new { model = "qwen3:4b", expectedPlanFingerprint = plan.GetProperty("fingerprint").GetString() }));
        var read = await Send(HttpStatusCode.OK, $"/api/projects/{id}/research/read", new { });
        // At least one document must have a built profile that is "ready" or "needs_review".
        Assert.Contains(read.GetProperty("documents").EnumerateArray(), d => d.GetProperty("status").GetString() is "ready" or "needs_review");
        var timeline = await Send(HttpStatusCode.OK, $"/api/projects/{id}/research/timeline", new { });
        // The timeline reports events drawn from both documents.
        Assert.Equal(2, timeline.GetProperty("documents").GetInt32());
        // A saved filter and a named version of the timeline are listed back.
        await Send(HttpStatusCode.OK, $"/api/projects/{id}/research/timeline/filters", new { name = "Lehoty", type = "deadline" });
        Assert.Equal("Lehoty", (await Get($"/api/projects/{id}/research/timeline/filters"))[0].GetProperty("name").GetString());
        var keys = timeline.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("key").GetString()).ToArray();
        // Saves a named version with the timeline's current revision and every event key. The
        // listed version's event count must equal the number of keys.
        await Send(HttpStatusCode.OK, $"/api/projects/{id}/research/timeline/versions", new
        {
            name = "Pred pojednávaním", revision = timeline.GetProperty("revision").GetString(), documents = (object?)null,
            keys, scopeLabel = "Celý projekt", scopeKey = "all", filterSummary = Array.Empty<string>()
        });
        var listed = Assert.Single((await Get($"/api/projects/{id}/research/timeline/versions")).GetProperty("versions").EnumerateArray());
        Assert.Equal(keys.Length, listed.GetProperty("eventCount").GetInt32());
        // Get asserts 200, so a saved version can be read back by its id.
        await Get($"/api/projects/{id}/research/timeline/versions/{listed.GetProperty("id").GetString()}");
    }

    [Fact]
    public async Task Knowledge_job_and_user_knowledge_routes_work_on_a_prepared_project()
    {
        var id = await Project();
        // The knowledge job's result lists both documents, and the read after it lists them again.
        var job = await Finish(id, await Send(HttpStatusCode.Accepted, $"/api/projects/{id}/knowledge/jobs", new { model = "qwen3:4b" }));
        Assert.Equal(2, job.GetProperty("knowledgeResult").GetProperty("documents").GetArrayLength());
        var read = await Send(HttpStatusCode.OK, $"/api/projects/{id}/knowledge/read", new { model = "qwen3:4b" });
        Assert.Equal(2, read.GetProperty("documents").GetArrayLength());
        // A new project starts with no user facts. One POST adds exactly one.
        Assert.Equal(0, (await Get($"/api/projects/{id}/knowledge/user-facts")).GetProperty("facts").GetArrayLength());
        await Send(HttpStatusCode.OK, $"/api/projects/{id}/knowledge/user-facts", new { text = "Nájomca sľúbil doplatiť nájomné." });
        Assert.Equal(1, (await Get($"/api/projects/{id}/knowledge/user-facts")).GetProperty("facts").GetArrayLength());
        // A new project has no saved knowledge filters.
        Assert.Equal(0, (await Get($"/api/projects/{id}/knowledge/filters")).GetArrayLength());
    }

    [Fact]
    public async Task A_missing_folder_and_a_model_the_server_lacks_answer_with_the_slovak_message()
    {
        // A folder that does not exist is refused with 400 before any project is created.
        var folder = await Send(HttpStatusCode.BadRequest, "/api/projects", new { folder = "/nonexistent/torveto" });
        Assert.Contains("Priečinok neexistuje", folder.GetProperty("error").GetString());
        var id = await Project();
        // A model name the model server lacks makes the plan fail with 503. The exact Slovak
        // message carries the HTTP 404 the server returned.
        var model = await Send(HttpStatusCode.ServiceUnavailable, $"/api/projects/{id}/research/plan", new { model = "chyba:1b" });
        Assert.Equal("Lokálna Ollama odmietla požiadavku (HTTP 404).", model.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Support_feedback_reaches_the_set_receiver_which_keeps_it_and_an_incomplete_one_is_refused()
    {
        var sent = await Send(HttpStatusCode.OK, "/api/support/feedback", new { kind = "chyba", subject = "Odpoveď", message = "Odpoveď nemá citát." });
        Assert.True(sent.GetProperty("sent").GetBoolean());
        var kept = JsonDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(server.Support.Folder)))).RootElement;
        Assert.Equal("Odpoveď nemá citát.", kept.GetProperty("message").GetString());
        // An empty subject is refused with 400 and a Slovak message asking for kind, subject and
        // text.
        var refused = await Send(HttpStatusCode.BadRequest, "/api/support/feedback", new { kind = "chyba", subject = "", message = "x" });
        Assert.Equal("Vyplň druh, predmet a text správy.", refused.GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_zip_becomes_a_project_and_account_login_stays_refused_without_a_licence_key()
    {
        using var zip = new MemoryStream();
        // The archive is opened with leaveOpen true and disposed before ToArray. That finishes the
        // zip while the stream stays readable.
        using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry("spis/zmluva.txt").Open())) writer.Write(Lease);
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(zip.ToArray()), "file", "pripad.zip" },
            { new StringContent(CoreSamples.NewFolder()), "folder" },
        };
        // The zip is sent as the "file" field, and the target folder is sent as a separate form
        // field.
        using var response = await Http.PostAsync("/api/projects/import-zip", form);
        var project = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.True(response.IsSuccessStatusCode, project.ToString());
        // The import keeps the archive's subfolder, so the entry appears as spis/zmluva.txt under
        // the returned folder.
        Assert.True(File.Exists(Path.Combine(project.GetProperty("folder").GetString()!, "spis", "zmluva.txt")));
        // Without a licence key, login is refused with 409 and the account does not report
        // "signed_in".
        var login = await Send(HttpStatusCode.Conflict, "/api/account/login", new { });
        Assert.Contains("licenčný kľúč", login.GetProperty("error").GetString());
        Assert.NotEqual("signed_in", (await Get("/api/account")).GetProperty("state").GetString());
    }
}
