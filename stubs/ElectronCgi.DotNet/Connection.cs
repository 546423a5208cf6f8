// Stands in for the ElectronCgi.DotNet package (not served by the registry). Requests come one per line
// on standard input: the request's name, then its argument (a string argument is the rest of the line as
// typed, any other argument is JSON). Events and replies go one per line on standard output: name, then JSON.
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ElectronCgi.DotNet;

public class Connection
{
    private readonly Dictionary<string, Func<string, Task>> handlers = new();
    private readonly string? logFile;
    private readonly LogLevel minimumLogLevel;
    private readonly object writeLock = new();
    private static readonly JsonSerializerOptions json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    internal Connection(string? logFile, LogLevel minimumLogLevel)
    {
        this.logFile = logFile;
        this.minimumLogLevel = minimumLogLevel;
    }

    public void On(string requestName, Action handler)
    {
        handlers[requestName] = _ =>
        {
            handler();
            return Task.CompletedTask;
        };
    }

    public void On<T>(string requestName, Action<T> handler)
    {
        handlers[requestName] = argument =>
        {
            handler(Parse<T>(argument));
            return Task.CompletedTask;
        };
    }

    public void On<TIn, TOut>(string requestName, Func<TIn, TOut> handler)
    {
        handlers[requestName] = argument =>
        {
            Send(requestName, handler(Parse<TIn>(argument)));
            return Task.CompletedTask;
        };
    }

    // An async handler runs beside the reading of further requests, so that they can reach it while it runs.
    public void OnAsync<T>(string requestName, Func<T, Task> handler)
    {
        handlers[requestName] = argument => Task.Run(() => handler(Parse<T>(argument)));
    }

    public void Send<T>(string requestName, T value)
    {
        var line = requestName + " " + JsonSerializer.Serialize(value, json);
        lock (writeLock)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
        Log(LogLevel.Debug, "sent: " + line);
    }

    // Reads requests until the end of input, then waits for the handlers that are still running.
    public void Listen()
    {
        var running = new List<Task>();
        string? line;
        while ((line = Console.In.ReadLine()) != null)
        {
            if (line.Trim().Length == 0)
                continue;
            Log(LogLevel.Debug, "received: " + line);
            var split = line.IndexOf(' ');
            var name = split < 0 ? line : line.Substring(0, split);
            var argument = split < 0 ? "" : line.Substring(split + 1);
            if (!handlers.TryGetValue(name, out var handler))
            {
                Log(LogLevel.Error, "no handler for request " + name);
                continue;
            }
            try
            {
                running.Add(handler(argument).ContinueWith(t =>
                {
                    if (t.IsFaulted)
                        Log(LogLevel.Error, $"{name} failed: {t.Exception}");
                }));
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, $"{name} failed: {e}");
            }
        }
        Task.WaitAll(running.ToArray());
    }

    private static T Parse<T>(string argument)
    {
        if (typeof(T) == typeof(string))
            return (T)(object)argument;
        return JsonSerializer.Deserialize<T>(argument)!;
    }

    private void Log(LogLevel level, string message)
    {
        if (logFile == null || level < minimumLogLevel)
            return;
        lock (writeLock)
        {
            File.AppendAllText(logFile, $"{DateTime.Now:O} {level}: {message}{Environment.NewLine}");
        }
    }
}
