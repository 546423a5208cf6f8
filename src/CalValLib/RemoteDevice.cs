using System.Net;

namespace CalValLib;

/// <summary>
/// A device on the network that takes one command a line over TCP
/// </summary>
public class RemoteDevice
{
    private readonly ConnectionConfig connection;
    private readonly bool ownsClient;
    private ITcpClient client;

    public string IpAddress => connection.IpAddress;
    public string TcpPort => connection.TcpPort.ToString();
    public bool Connected => client.Connected;

    public RemoteDevice(ConnectionConfig config) : this(config, new TcpClient())
    {
        // Set after the chained constructor runs. Only an owned client is replaced on Connect; an
        // injected one is reused as is.
        ownsClient = true;
    }

    public RemoteDevice(ConnectionConfig config, ITcpClient client)
    {
        connection = config;
        this.client = client;
    }

    public void Connect()
    {
        // a closed socket cannot connect again, so each connection gets a new one, and the last one is closed
        if (ownsClient)
        {
            client.Close();
            client = new TcpClient();
        }
        // IPAddress.Parse throws FormatException on a host name, so the config must hold an
        // address.
        client.Connect(IPAddress.Parse(connection.IpAddress), connection.TcpPort);
    }

    public void Disconnect()
    {
        client.Close();
    }

    public void Send(string command)
    {
        client.SendString(command + "\r\n");
    }

    public string Receive()
    {
        return client.Receive();
    }

    public Task<string> ReceiveAsync()
    {
        return client.ReceiveAsync();
    }

    public string ReceiveLine()
    {
        return client.ReceiveLine();
    }

    // a timeout of 0 waits for the line as long as it takes
    public Task<string> ReceiveLineAsync(int timeoutMs)
    {
        if (timeoutMs > 0)
            return Task.Run(() => client.ReceiveLine(timeoutMs));
        return client.ReceiveLineAsync();
    }
}
