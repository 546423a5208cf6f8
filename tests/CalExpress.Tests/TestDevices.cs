/*
 * Test doubles that let device code run with no network and no real waiting. FakeDevice splits
 * each sent buffer on CRLF, records each non-empty line, and queues any non-null reply from the
 * answer function, while receives dequeue those replies in order. RecordingDelayer finishes at
 * once and logs each requested duration.
 */
using System.Net;
using CalValLib;

namespace CalExpress.Tests;

/// <summary>
/// A scripted device behind the code's own ITcpClient seam: it records each line sent and queues its answer
/// </summary>
public class FakeDevice(Func<string, string?> answer) : ITcpClient
{
    private readonly Queue<string> replies = new();
    public List<string> Sent { get; } = new();
    public bool Connected { get; private set; }

    public void Connect(IPAddress ipAddress, int tcpPort) => Connected = true;
    public Task ConnectAsync(IPAddress ipAddress, int tcpPort) => Task.Run(() => Connect(ipAddress, tcpPort));
    public Task ConnectAsync(IPAddress ipAddress, int tcpPort, CancellationToken ct) => ConnectAsync(ipAddress, tcpPort);
    public void Close() => Connected = false;

    public void SendString(string buf)
    {
        // Example: "A\r\n\r\nB\r\n" records A then B; empty pieces are dropped and never reach
        // answer.
        foreach (var line in buf.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
        {
            Sent.Add(line);
            var reply = answer(line);
            // A null answer leaves that line unanswered, so a receive with nothing queued throws.
            if (reply != null)
                replies.Enqueue(reply + "\r\n");
        }
    }

    public Task SendStringAsync(string buf) => Task.Run(() => SendString(buf));
    /// <summary>
    /// Every receive variant ignores its timeout and returns one reply per call.
    /// </summary>
    public string Receive() => replies.Count > 0 ? replies.Dequeue() : throw new IOException("no answer");
    public string ReceiveLine() => Receive();
    public string ReceiveLine(int timeoutMs) => Receive();
    public Task<string> ReceiveAsync() => Task.Run(Receive);
    public Task<string> ReceiveLineAsync() => Task.Run(Receive);
}

// Waits no time; records what it was asked to wait
public class RecordingDelayer : IAsyncDelayer
{
    public List<TimeSpan> Delays { get; } = new();

    public Task Delay(TimeSpan timeSpan, CancellationToken ct)
    {
        // A cancelled token throws before recording, leaving Delays unchanged.
        ct.ThrowIfCancellationRequested();
        return Delay(timeSpan);
    }

    public Task Delay(TimeSpan timeSpan)
    {
        Delays.Add(timeSpan);
        return Task.CompletedTask;
    }
}
