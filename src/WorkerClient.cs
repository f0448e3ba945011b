/*
 * Runs a Python service module as a child process and exchanges newline-delimited JSON with it
 * over redirected standard streams. Start launches it and begins ReadAsync, which raises each
 * stdout line through Message as a JsonElement. SendAsync writes outgoing objects. StopAsync sets
 * the shared stopping flag, asks the child to shut down and waits, killing it on failure, so the
 * reader raises Failure only for exits nobody requested.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RiperLab;

public sealed class WorkerClient
{
    public string BaseDirectory { get; } = AppContext.BaseDirectory;
    public event Action<JsonElement>? Message;
    public event Action<string>? Failure;
    public string DataDirectory { get => Path.Combine(BaseDirectory, "user-data"); }

    private readonly SemaphoreSlim writes = new(1, 1);
    private Process? process;
    private Task? reading;
    private bool stopping;

    /// <summary>
    /// Takes the first python.exe found on PATH outside WindowsApps directories, with quotes
    /// trimmed from entries, then tries fixed install paths newest first; throws if none exists.
    /// </summary>
    private static string FindPython()
    {
        foreach (string path in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        if (!string.IsNullOrWhiteSpace(path)) {
            string python = Path.Combine(path.Trim('"'), "python.exe");
            if (File.Exists(python) && !python.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase))
                return python;
        }
        foreach (string candidate in new[] { @"C:\Python315\python.exe", @"C:\Python314\python.exe", @"C:\Python313\python.exe", @"C:\Python312\python.exe", @"C:\Python311\python.exe" })
        if (File.Exists(candidate)) return candidate;
        throw new InvalidOperationException("pythonRequired");
    }

    public void Start()
    {
        string root = Path.Combine(BaseDirectory, "payload");
        if (!File.Exists(Path.Combine(root, "capture", "cli.mjs")))
            throw new InvalidOperationException("incompleteApp");
        var info = new ProcessStartInfo(FindPython())
        {
            WorkingDirectory = root,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // -u keeps the child's output unbuffered so each line reaches ReadAsync as soon as it is
        // written.
        foreach (string part in new[] { "-S", "-E", "-s", "-u", "-m", "riper_lab.service", "--root", root, "--data", DataDirectory })
            info.ArgumentList.Add(part);
        process = Process.Start(info) ?? throw new InvalidOperationException("engineStartError");
        // The reader task is kept so StopAsync can await it.
        reading = ReadAsync(process);
    }

    private async Task ReadAsync(Process child)
    {
        Task errors = Task.Run(async () =>
        {
            var buffer = new char[4096];
            // Standard error is drained and discarded so the child never blocks on a full pipe.
            while (await child.StandardError.ReadAsync(buffer) > 0) { }
        });
        try {
            while (await child.StandardOutput.ReadLineAsync() is { } line) {
                // The length is checked only after the whole line is read; this or a parse error
                // ends the loop through the catch.
                if (line.Length > 32 * 1024 * 1024) throw new InvalidDataException("largeQueue");
                using JsonDocument document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 32 });
                // Clone is required because the document is disposed at the end of each iteration.
                Message?.Invoke(document.RootElement.Clone());
            }
            await child.WaitForExitAsync();
            await errors;
            if (!stopping) Failure?.Invoke("engineStopped");
        }
        catch (Exception) {
            if (!stopping) Failure?.Invoke("engineConnection");
        }
    }

    public async Task SendAsync(object message)
    {
        if (process is null || process.HasExited) throw new InvalidOperationException("engineUnavailable");
        // Callers are serialized so concurrent sends never interleave partial lines.
        await writes.WaitAsync();
        try {
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(message));
            await process.StandardInput.FlushAsync();
        }
        finally {
            writes.Release();
        }
    }

    public async Task StopAsync()
    {
        if (process is null) return;
        stopping = true;
        try {
            if (!process.HasExited) {
                await SendAsync(new { command = "shutdown" });
                // Closing stdin signals end of input; the wait throws after 8 seconds, landing in
                // the catch.
                process.StandardInput.Close();
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(8));
                await process.WaitForExitAsync(timeout.Token);
            }
        }
        catch {
            // Any failure here, including SendAsync throwing or the timeout, kills the whole
            // process tree.
            if (!process.HasExited) {
                process.Kill(true);
                await process.WaitForExitAsync();
            }
        }
        finally {
            // ReadAsync catches its own exceptions, so this await finishes once stdout closes.
            if (reading is not null) await reading;
            process.Dispose();
        }
    }
}
