using System.Diagnostics;
using System.Text.Json;
using Bench;
using CalValLib;

namespace CalExpress.Tests;

/// <summary>
/// Starts the program as the front end does and plays the front end's part on its standard input, against
/// a bench of stand-in devices serving a sample config on loopback addresses of its own
/// </summary>
public sealed class ProgramRun : IDisposable
{
    /// <summary>
    /// Each run takes the next third octet, so runs that overlap in time serve their benches on
    /// separate loopback subnets.
    /// </summary>
    private static int lastSubnet;
    private readonly Process program;
    private readonly List<string> received = new();
    private readonly TaskCompletionSource complete = new();
    private readonly Queue<string> manualAnswers = new();
    private string? restore;

    public BenchDevices Bench { get; }
    public string Root { get; } = Directory.CreateTempSubdirectory("calexpress").FullName;
    public string Config { get; }
    public string Subnet { get; }

    public ProgramRun(string sampleConfig, string offsets = "0", Func<string, string>? edit = null)
    {
        // Interlocked keeps two runs built at the same moment from getting the same subnet.
        Subnet = $"127.0.{Interlocked.Increment(ref lastSubnet)}.";
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "configs", sampleConfig + ".json"))
            .Replace("127.0.0.", Subnet);
        // Reserializing without indentation puts the config on a single line, so that "load " +
        // Config reaches standard input as one line.
        Config = JsonSerializer.Serialize(JsonSerializer.Deserialize<JsonElement>(edit?.Invoke(json) ?? json));
        Bench = new BenchDevices(JsonSerializer.Deserialize<TestConfig>(Config)!,
            offsets.Split(',').Select(double.Parse).ToArray(), 14.5, TextWriter.Null);
        program = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PrireVik.dll"))
        {
            WorkingDirectory = Root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Standard error is redirected, so it has to be drained. The lines are discarded.
        program.ErrorDataReceived += (_, _) => { };
        program.BeginErrorReadLine();
        _ = Task.Run(ReadEvents);
        Send("basepath " + Root);
    }

    public void Send(string line)
    {
        // Lines come from the test thread and from the event reader's answers. The lock keeps two
        // writes from interleaving.
        lock (program)
            program.StandardInput.WriteLine(line);
    }

    /// <summary>
    /// Loads the config and starts a test; answers the prompts that wait for an answer, in turn, and
    /// the finished status with the scanners to restore
    /// </summary>
    public void Start(string calControl, string? restoreFiles = null, params string[] answers)
    {
        restore = restoreFiles;
        foreach (var answer in answers)
            manualAnswers.Enqueue(answer);
        Send("load " + Config);
        Send("start " + calControl);
    }

    // waits for the end of the test, then ends the program's input
    public async Task<List<string>> FinishAsync(int minutes = 15)
    {
        // WaitAsync throws TimeoutException after the given minutes. The reader also completes
        // when output ends, so a program that exits early does not hold the test until the
        // timeout.
        await complete.Task.WaitAsync(TimeSpan.FromMinutes(minutes));
        // Closing standard input is what ends the program here, so the wait for exit depends on
        // it.
        program.StandardInput.Close();
        await program.WaitForExitAsync();
        return Events();
    }

    public List<string> Events()
    {
        lock (received)
            return received.ToList();
    }

    // the value of each event of that name, as the front end reads it
    public List<string> Events(string name) => Events().Where(e => e.StartsWith(name + " ")).Select(Value).ToList();

    // the modules of the validation summary
    public JsonElement Summary() => JsonSerializer.Deserialize<JsonElement>(Events("summaryEvent").Single()).GetProperty("modules");

    private static string Value(string line)
    {
        // The value is the JSON after the first space. A string comes back unquoted; any other
        // kind comes back as raw JSON text.
        var value = JsonSerializer.Deserialize<JsonElement>(line[(line.IndexOf(' ') + 1)..]);
        return value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();
    }

    public async Task<string> WaitForAsync(string name, Func<string, bool> match, int seconds = 60)
    {
        // This polls every 100 ms, so a limit of 60 seconds allows 600 checks.
        for (var waited = 0; waited < seconds * 10; waited++)
        {
            var found = Events(name).Where(match).ToList();
            if (found.Count > 0)
                return found[0];
            await Task.Delay(100);
        }
        throw new TimeoutException($"no {name} after {seconds} seconds");
    }

    // the time-stamped output folder of the test
    public string Output => Directory.GetDirectories(Root).Single();

    /// <summary>
    /// Bench scanners are matched by the "_" + serial number at the end of their name.
    /// </summary>
    public Bench.Scanner Scanner(int serialNumber) => Bench.Scanners.Single(s => s.Name.EndsWith("_" + serialNumber));

    private async Task ReadEvents()
    {
        string? line;
        while ((line = await program.StandardOutput.ReadLineAsync()) != null)
        {
            lock (received)
                received.Add(line);
            // The event name is the text before the first space.
            var name = line.Split(' ')[0];
            var value = Value(line);
            if (name == "manualEvent")
            {
                var prompt = JsonSerializer.Deserialize<JsonElement>(value);
                // Only prompts that need feedback or ask for ENTER take an answer. They take the
                // answers given to Start, in the order given.
                if (prompt.GetProperty("needFeedback").GetBoolean() || prompt.GetProperty("msg").GetString()!.Contains("ENTER"))
                    Answer("manualTestResponse " + manualAnswers.Dequeue());
            }
            else if (name == "statusEvent" && value.Contains("finished") && restore != null)
                Answer("restoreFiles " + restore);
            else if (name == "logMessage" && value.Contains("Calibration complete"))
                complete.TrySetResult();
        }
        // End of output also completes the wait, so FinishAsync returns once the program has gone.
        complete.TrySetResult();
    }

    // the program drops an answer that comes before it waits for one
    private void Answer(string line)
    {
        // The sleep runs on the reader's thread, so reading further events waits for it.
        Thread.Sleep(200);
        Send(line);
    }

    public void Dispose()
    {
        // Kill(true) also ends any processes the program started.
        if (!program.HasExited)
            program.Kill(true);
        Bench.Dispose();
        // The temporary root is deleted with the output folder in it.
        Directory.Delete(Root, true);
    }
}
