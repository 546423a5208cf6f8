/*
 * Text TCP connection contract: connect to an IP address and port (sync or async, optionally
 * cancellable), close, send strings, and receive raw text or single lines. Line reads can take an
 * optional timeout.
 */
using System.Net;

namespace CalValLib;

public interface ITcpClient
{
    public bool Connected { get; }

    public void Connect(IPAddress ipAddress, int tcpPort);
    public Task ConnectAsync(IPAddress ipAddress, int tcpPort);
    public Task ConnectAsync(IPAddress ipAddress, int tcpPort, CancellationToken ct);
    public void Close();
    public void SendString(string buf);
    public Task SendStringAsync(string buf);
    public string Receive();
    public string ReceiveLine();
    /// <summary>
    /// The only receive variant here that takes a timeout.
    /// </summary>
    public string ReceiveLine(int timeoutMs);
    public Task<string> ReceiveAsync();
    public Task<string> ReceiveLineAsync();
}
