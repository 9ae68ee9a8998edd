/*
 * Runs a Chromium-family browser with its DevTools protocol on a pipe (--remote-debugging-pipe):
 * the browser reads NUL-terminated JSON commands on descriptor 3 and writes NUL-terminated
 * answers and events on descriptor 4. SendAsync numbers each command and waits for the answer
 * with the same id; messages without an id are events and go to EventReceived. Stopped is
 * cancelled when the browser exits or closes its end. On Linux and macOS the descriptors are
 * placed by bash (plain sh takes only one-digit descriptors); on Windows the browser inherits both
 * pipe handles and is told their numbers with --remote-debugging-io-pipes=<read>,<write>.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Torveto.Local.Online;

internal sealed class ChromiumPipe : IDisposable
{
    /// <summary>A single protocol message larger than this ends the connection.</summary>
    private const int MaxMessageBytes = 64 * 1024 * 1024;
    private readonly Process process;
    private readonly AnonymousPipeServerStream commands;
    private readonly AnonymousPipeServerStream answers;
    private readonly CancellationTokenSource stopped = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    private readonly SemaphoreSlim writeGate = new(1, 1);
    private int nextId;
    private int disposed;

    /// <summary>Raised on the reader thread for every message that is not an answer.</summary>
    public event Action<JsonElement>? EventReceived;

    /// <summary>Cancelled once the browser has exited or its pipe has closed.</summary>
    public CancellationToken Stopped => stopped.Token;

    private ChromiumPipe(Process process, AnonymousPipeServerStream commands, AnonymousPipeServerStream answers)
    {
        this.process = process;
        this.commands = commands;
        this.answers = answers;
        _ = Task.Run(ReadLoopAsync);
    }

    /// <summary>
    /// Starts the browser with its own profile directory and a blank start page. A browser run by
    /// root cannot use its sandbox, so it is then started without it.
    /// </summary>
    public static ChromiumPipe Start(string executable, string profileDirectory, bool headless)
    {
        if (string.IsNullOrWhiteSpace(executable) || !Path.IsPathFullyQualified(executable) || !File.Exists(executable))
            throw new ArgumentException("Prehliadač sa nenašiel.", nameof(executable));
        if (string.IsNullOrWhiteSpace(profileDirectory) || !Path.IsPathFullyQualified(profileDirectory))
            throw new ArgumentException("Neplatný priečinok profilu prehliadača.", nameof(profileDirectory));
        Directory.CreateDirectory(profileDirectory);
        var commands = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
        var answers = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
        try
        {
            var read = commands.GetClientHandleAsString();
            var write = answers.GetClientHandleAsString();
            var start = new ProcessStartInfo(OperatingSystem.IsWindows() ? executable : "/bin/bash")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Windows: the handles keep their numbers in the browser, which inherits them.
            if (OperatingSystem.IsWindows())
                start.ArgumentList.Add($"--remote-debugging-io-pipes={read},{write}");
            else
            {
                // The shell parks the inherited pipe ends on 100 and 101 (either may itself be 3 or 4),
                // moves them to 3 and 4, closes the rest and becomes the browser.
                start.ArgumentList.Add("-c");
                start.ArgumentList.Add($"exec 100<&{read} 101>&{write} {read}<&- {write}>&-; exec \"$0\" \"$@\" 3<&100 4>&101 100<&- 101>&-");
                start.ArgumentList.Add(executable);
            }
            foreach (var argument in new[] { "--remote-debugging-pipe", "--user-data-dir=" + profileDirectory, "--no-first-run", "--no-default-browser-check" })
                start.ArgumentList.Add(argument);
            if (headless)
                start.ArgumentList.Add("--headless=new");
            if (Environment.UserName == "root")
                start.ArgumentList.Add("--no-sandbox");
            start.ArgumentList.Add("about:blank");
            var process = Process.Start(start) ?? throw new IOException("Prehliadač sa nespustil.");
            // The browser's own output is drained and dropped so it can never block on a full pipe.
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            commands.DisposeLocalCopyOfClientHandle();
            answers.DisposeLocalCopyOfClientHandle();
            var pipe = new ChromiumPipe(process, commands, answers);
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => pipe.Stop();
            if (process.HasExited)
                pipe.Stop();
            return pipe;
        }
        catch
        {
            commands.Dispose();
            answers.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Sends one command, at browser level when sessionId is null, and returns its "result".
    /// A protocol error becomes InvalidDataException; a stopped browser, IOException.
    /// </summary>
    public async Task<JsonElement> SendAsync(string method, object? parameters, string? sessionId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(method);
        var id = Interlocked.Increment(ref nextId);
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = answer;
        try
        {
            var message = new Dictionary<string, object?> { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new { } };
            if (sessionId is not null)
                message["sessionId"] = sessionId;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
            await writeGate.WaitAsync(cancellationToken);
            try
            {
                if (stopped.IsCancellationRequested)
                    throw new IOException("Prehliadač bol zatvorený.");
                await commands.WriteAsync(bytes, cancellationToken);
                commands.WriteByte(0);
                await commands.FlushAsync(cancellationToken);
            }
            finally
            {
                writeGate.Release();
            }
            return await answer.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            pending.TryRemove(id, out _);
        }
    }

    private async Task ReadLoopAsync()
    {
        var message = new MemoryStream();
        var buffer = new byte[64 * 1024];
        try
        {
            int count;
            while ((count = await answers.ReadAsync(buffer)) > 0)
            {
                var start = 0;
                for (var i = 0; i < count; i++)
                {
                    if (buffer[i] != 0)
                        continue;
                    message.Write(buffer, start, i - start);
                    Dispatch(message.ToArray());
                    message.SetLength(0);
                    start = i + 1;
                }
                message.Write(buffer, start, count - start);
                if (message.Length > MaxMessageBytes)
                    break;
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
        }
        Stop();
    }

    private void Dispatch(byte[] bytes)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(bytes);
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return;
        }
        if (root.ValueKind != JsonValueKind.Object)
            return;
        if (root.TryGetProperty("id", out var id) && id.TryGetInt32(out var number))
        {
            if (!pending.TryGetValue(number, out var answer))
                return;
            if (root.TryGetProperty("error", out var error))
                answer.TrySetException(new InvalidDataException("Prehliadač odmietol príkaz: " + (error.TryGetProperty("message", out var text) ? text.ToString() : "")));
            else
                answer.TrySetResult(root.TryGetProperty("result", out var result) ? result : default);
            return;
        }
        try
        {
            EventReceived?.Invoke(root);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // One faulty handler must not stop the reader.
        }
    }

    private void Stop()
    {
        try
        {
            stopped.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        foreach (var answer in pending.Values)
            answer.TrySetException(new IOException("Prehliadač bol zatvorený."));
    }

    /// <summary>Ends the browser with all its child processes and releases both pipe ends.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        Stop();
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
        commands.Dispose();
        answers.Dispose();
        process.Dispose();
    }
}
