/*
 * What the research tests share: the model stand-in (stubs/OllamaStub) started once on a free
 * loopback port and reached through the project's own OllamaClient, and a small prepared case
 * folder of Slovak documents.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Torveto.Local.Pilot;

public sealed class ModelStandIn : IDisposable
{
    private readonly Process process;

    public ModelStandIn()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var dll = typeof(ModelStandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "OllamaStubDll").Value!;
        process = Process.Start(new ProcessStartInfo("dotnet", [dll, Port.ToString(), "qwen3:4b"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        using var http = new HttpClient();
        // Polls /api/version every 100 ms until it answers with success. A refused connection
        // reaches .Result as an AggregateException, which is swallowed only while attempt < 100.
        // After about 10 s the exception escapes and the fixture fails.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (http.GetAsync($"http://127.0.0.1:{Port}/api/version").Result.IsSuccessStatusCode) break;
            }
            catch (AggregateException) when (attempt < 100) { }
            Thread.Sleep(100);
        }
    }

    public int Port { get; }

    internal OllamaClient Model() => new(OllamaConnection.Local(Port), "qwen3:4b");

    public void Dispose()
    {
        process.Kill(true);
        process.Dispose();
    }
}

internal static class ResearchCase
{
    internal const string Contract =
        "Zmluva o dielo č. 12/2024\n" +
        "Zmluvu podpísali obe strany dňa 12. marca 2024 v Trnave.\n" +
        "Zhotoviteľ odovzdá dielo najneskôr do 30. júna 2024.\n" +
        "Cena diela je 12 000 eur.\n";

    /// <summary>A folder with the given files, prepared; returns its paths and the project.</summary>
    internal static (ProjectPaths Paths, TxtProject Project, string ProjectId) Prepare(params (string Name, string Text)[] files)
    {
        // A GUID in "N" format (32 hex digits) gives each call its own temp folder, so no two
        // tests share a case.
        var folder = Path.Combine(Path.GetTempPath(), "torveto-research-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(folder, name), text);
        // Prepare writes the files and then goes through Open, so both paths build the project the
        // same way.
        return Open(folder);
    }

    internal static (ProjectPaths Paths, TxtProject Project, string ProjectId) Open(string folder)
    {
        // Opening the folder again is how the tests make the project see edited files, for example
        // before reading a profile as stale.
        var memory = ProjectMemory.Open(folder, out var project);
        return (project.Paths, project, memory.ProjectId);
    }

    /// <summary>
    /// Selects every document by id and content hash, which is the selection the whole-document
    /// plans and builds take.
    /// </summary>
    internal static SelectedDocument[] All(TxtProject project) =>
        [.. project.Documents.Select(d => new SelectedDocument(d.Id, d.Sha256))];
}
