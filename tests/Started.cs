using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace IxmeMex.Tests;

/// <summary>The built IxmeMex (src/bin/…/IxmeMex), run with a desktop folder and a temp folder of its own.</summary>
internal sealed class Started : IDisposable
{
    private static readonly DirectoryInfo Output = new(AppContext.BaseDirectory);
    /// <summary>
    /// From tests/bin/&lt;config&gt;/&lt;framework&gt;, four levels up holds tests and src; the
    /// program is built under src with the same config and framework folders.
    /// </summary>
    private static readonly string Program =
        Path.Combine(Output.Parent!.Parent!.Parent!.Parent!.FullName, "src", "bin", Output.Parent.Name, Output.Name, "IxmeMex");

    public readonly string Desktop = Directory.CreateTempSubdirectory().FullName;
    public readonly string Temp = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Filled from standard output in the background; Next consumes the lines it passes over, so
    /// they cannot be matched later.
    /// </summary>
    private readonly BlockingCollection<JsonObject> lines = new();
    private int lastId;

    public Process Process { get; private set; } = null!;

    public string this[string file] { set => File.WriteAllText(Path.Combine(Desktop, file), value); }

    /// <summary>Starts the program and returns its ready event.</summary>
    public JsonObject Start()
    {
        Process = Process.Start(Info())!;
        Task.Run(() =>
        {
            while (Process.StandardOutput.ReadLine() is { } line) lines.Add(JsonNode.Parse(line)!.AsObject());
            // Lets a waiting Next end as soon as the program exits instead of waiting out its
            // timeout.
            lines.CompleteAdding();
        });
        return Next(m => (string?)m["event"] == "ready");
    }

    /// <summary>What a copy of the program started with these arguments prints.</summary>
    public JsonNode Run(params string[] args)
    {
        var info = Info();
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var once = Process.Start(info)!;
        return JsonNode.Parse(once.StandardOutput.ReadToEnd())!;
    }

    public void Send(string line) => Process.StandardInput.WriteLine(line);

    public JsonObject Ask(string cmd, string more = "")
    {
        var id = Interlocked.Increment(ref lastId);
        Send($$"""{"id":{{id}},"cmd":"{{cmd}}"{{more}}}""");
        // The id is compared as JSON text, so only a numeric id with the same digits matches.
        return Next(m => m["id"]?.ToJsonString() == id.ToString());
    }

    public JsonNode? Result(string cmd, string more = "")
    {
        var reply = Ask(cmd, more);
        Assert.True((bool)reply["ok"]!, reply.ToJsonString());
        return reply["result"];
    }

    /// <summary>The next line that matches; the lines before it are passed over.</summary>
    public JsonObject Next(Func<JsonObject, bool> match)
    {
        // A line not found within 5 s cancels the wait with an exception, which fails the test.
        using var timeout = new CancellationTokenSource(5000);
        return lines.GetConsumingEnumerable(timeout.Token).First(match);
    }

    public JsonNode? Event(string name, Func<JsonNode?, bool> match) =>
        Next(m => (string?)m["event"] == name && match(m["data"]))["data"];

    public void Dispose()
    {
        if (Process is { HasExited: false }) Process.Kill();
        Directory.Delete(Desktop, true);
        Directory.Delete(Temp, true);
    }

    /// <summary>
    /// On Unix, .NET takes its temp path from TMPDIR, so the program's temp files land in Temp.
    /// </summary>
    private ProcessStartInfo Info() => new(Program)
    {
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        Environment = { ["STANDIN_DESKTOP"] = Desktop, ["TMPDIR"] = Temp },
    };
}
