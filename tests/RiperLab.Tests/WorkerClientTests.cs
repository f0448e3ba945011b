/*
 * Starts the engine through WorkerClient and reads its JSON messages. One test imports a
 * one-triangle model and waits for the job's output folder. The other checks the errors for
 * sending before Start, for an engine that shuts down, and for a PATH with no python.exe. A static
 * constructor prepares PATH once, before any test here runs.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using RiperLab;

namespace RiperLab.Tests;

// WorkerClient looks for python.exe on PATH: a link of that name to the real interpreter (not a
// pyenv shim, which dispatches on its own name) goes to the front of PATH. The engine is the
// stand-in from stubs/payload, copied beside the test assembly.
public class WorkerClientTests
{
    /// <summary>
    /// PATH is changed for the whole test process, so every later WorkerClient started in this run
    /// finds the linked interpreter.
    /// </summary>
    static WorkerClientTests()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var probe = Process.Start(new ProcessStartInfo("python3", "-c \"import sys; print(sys.executable)\"") { RedirectStandardOutput = true })!;
        File.CreateSymbolicLink(Path.Combine(folder, "python.exe"), probe.StandardOutput.ReadToEnd().Trim());
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// Messages that do not match are taken and dropped. The 30-second limit restarts with each
    /// message, so only a 30-second silence raises TimeoutException.
    /// </summary>
    static JsonElement Next(BlockingCollection<JsonElement> messages, Func<JsonElement, bool> match)
    {
        while (messages.TryTake(out var message, TimeSpan.FromSeconds(30)))
            if (match(message)) return message;
        throw new TimeoutException();
    }

    [Fact]
    public async Task ImportedModelFileIsPublishedIntoAFolderOfItsOwn()
    {
        var client = new WorkerClient();
        // Clearing earlier output keeps a file left by a previous run from passing the final
        // check.
        if (Directory.Exists(client.DataDirectory)) Directory.Delete(client.DataDirectory, true);
        var model = Path.Combine(Directory.CreateTempSubdirectory().FullName, "triangle.obj");
        // Three vertices and one face make the smallest valid OBJ model.
        File.WriteAllText(model, "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
        var messages = new BlockingCollection<JsonElement>();
        string? failure = null;
        // The events are raised off the test thread, so the blocking collection hands each message
        // across.
        client.Message += messages.Add;
        client.Failure += message => failure = message;

        client.Start();
        Assert.Equal("snapshot", Next(messages, _ => true).GetProperty("type").GetString());
        // The cast gives the anonymous type a string-typed id that is sent as null.
        await client.SendAsync(new { command = "import_file", id = (string?)null, file = model, format = "original" });
        await client.SendAsync(new { command = "start" });
        // Both terminal states end the wait, so a failed job fails the state assertion instead of
        // timing out.
        var job = Next(messages, message => message.GetProperty("type").GetString() == "job"
            && message.GetProperty("job").GetProperty("state").GetString() is "succeeded" or "failed").GetProperty("job");

        Assert.Equal("succeeded", job.GetProperty("state").GetString());
        Assert.True(File.Exists(Path.Combine(job.GetProperty("output").GetString()!, "triangle.obj")));
        await client.StopAsync();
        Assert.Null(failure);
    }

    [Fact]
    public async Task ClientReportsNoEngineAnEngineThatStopsAndNoPython()
    {
        var client = new WorkerClient();
        // Sending before Start throws, with a localization key as its message.
        var unavailable = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync(new { command = "start" }));
        Assert.Equal("engineUnavailable", unavailable.Message);

        var failures = new BlockingCollection<string>();
        client.Failure += failures.Add;
        client.Start();
        // After a shutdown command the engine exits, and the client reports engineStopped through
        // Failure.
        await client.SendAsync(new { command = "shutdown" });
        Assert.True(failures.TryTake(out var failure, TimeSpan.FromSeconds(30)));
        Assert.Equal("engineStopped", failure);
        await client.StopAsync();

        var path = Environment.GetEnvironmentVariable("PATH");
        // With an empty PATH no python.exe can be found. The finally block restores PATH so later
        // tests still reach the interpreter.
        Environment.SetEnvironmentVariable("PATH", "");
        try { Assert.Equal("pythonRequired", Assert.Throws<InvalidOperationException>(() => new WorkerClient().Start()).Message); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
