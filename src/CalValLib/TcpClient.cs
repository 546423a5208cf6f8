/*
 * Wraps System.Net.Sockets.TcpClient behind ITcpClient to exchange ASCII text with a device. A
 * Connect call must succeed before any send or receive, because it sets the stream field those
 * methods share; while that field is null they throw InvalidOperationException. Receive returns
 * whatever had arrived once no more bytes are buffered. The ReceiveLine variants keep appending
 * until the text holds a carriage return, and throw EndOfStreamException if the peer closes first.
 * Close shuts the stream and then the underlying client.
 */
namespace CalValLib;

using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

public class TcpClient : ITcpClient
{
    private readonly System.Net.Sockets.TcpClient _tcpClient;
    private NetworkStream? stream;
    private Socket s;
    public bool Connected { get { return _tcpClient.Connected; } }

    public void Connect(IPAddress ipAddress,
                        int tcpPort)
    {
        _tcpClient.Connect(ipAddress, tcpPort);
        stream = _tcpClient.GetStream();
    }

    public async Task ConnectAsync(IPAddress ipAddress,
                                   int tcpPort)
    {
        await _tcpClient.ConnectAsync(ipAddress, tcpPort);
        stream = _tcpClient.GetStream();
    }

    public async Task ConnectAsync(IPAddress ipAddress,
                                   int tcpPort,
                                   CancellationToken ct)
    {
        // This overload goes through an IPEndPoint because that is the ConnectAsync form that
        // accepts the token.
        IPEndPoint endPoint = new(ipAddress, tcpPort);
        await _tcpClient.ConnectAsync(endPoint, ct);
        stream = _tcpClient.GetStream();
    }

    public void Close()
    {
        if (stream != null)
        {
            stream.Close();
        }
        _tcpClient.Close();
    }

    public void SendString(string buf)
    {
        if (stream != null && stream.CanWrite)
        {
            // Encoding.ASCII turns characters outside ASCII into '?'.
            byte[] sendBytes = Encoding.ASCII.GetBytes(buf);
            stream.Write(sendBytes);
        }
        else
        {
            // Thrown before any Connect call, or when the stream cannot be written.
            throw new InvalidOperationException();
        }
    }

    public async Task SendStringAsync(string buf)
    {
        if (stream != null && stream.CanWrite)
        {
            byte[] sendBytes = Encoding.ASCII.GetBytes(buf);
            await stream.WriteAsync(sendBytes, default);
        }
        else
        {
            throw new InvalidOperationException();
        }
    }

    public string Receive()
    {
        if (stream != null && stream.CanRead)
        {
            byte[] receiveBytes = new byte[1024];
            StringBuilder received = new StringBuilder();
            int i = 0;
            do
            {
                // The first Read blocks; further 1024-byte reads happen only while DataAvailable
                // reports bytes already buffered, so a reply that arrives after a pause is left
                // for the next call.
                i = stream.Read(receiveBytes, 0, receiveBytes.Length);
                received.AppendFormat("{0}", Encoding.ASCII.GetString(receiveBytes, 0, i));
            } while (stream.DataAvailable);
            return received.ToString();
        }
        else
        {
            throw new InvalidOperationException();
        }
    }

    public async Task<string> ReceiveAsync()
    {
        if (stream != null && stream.CanRead)
        {
            byte[] bytes = new byte[1024];
            StringBuilder received = new StringBuilder();
            int i = 0;
            do
            {
                i = await stream.ReadAsync(bytes, 0, bytes.Length);
                received.AppendFormat("{0}", Encoding.ASCII.GetString(bytes, 0, i));
            } while (stream.DataAvailable);
            return received.ToString();

        }
        else
        {
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Returns all accumulated text, including the '\r' and any bytes after it that came in the
    /// same read.
    /// </summary>
    public string ReceiveLine()
    {
        if (stream != null)
        {
            string receive = "";
            byte[] bytes = new byte[1024];
            // wait for '\r' at end of string
            do
            {
                int i = stream.Read(bytes, 0, bytes.Length);
                if (i == 0) throw new EndOfStreamException("The device closed the connection");
                receive += Encoding.ASCII.GetString(bytes, 0, i);
            } while (!receive.Contains('\r')); 

            return receive;
        }
        else
            throw new InvalidOperationException();
    }

    public string ReceiveLine(int timeoutMs)
    {
        if (stream != null)
        {
            // The timeout bounds each Read, not the whole line; with 500 ms, a line arriving in
            // chunks less than 500 ms apart keeps being read.
            stream.ReadTimeout = timeoutMs;
            string received = "";
            byte[] bytes = new byte[1024];
            while (true)
            { 
                try
                {
                // wait for '\r' at end of string
                    int i = stream.Read(bytes, 0, bytes.Length);
                    if (i == 0) throw new EndOfStreamException("The device closed the connection");
                    received += Encoding.ASCII.GetString(bytes, 0, i);
                    // look for a '\r' to return 
                    // if not, the read timeout will throw an IOEXCEPTION
                    // which is caught below to set the ReadTimeoutBackToDefault
                    if (received.Contains('\r')) break;  
                }
                catch (System.IO.IOException x)
                {
                    Logger.LogLine(LogLevel.Warning, stream.GetType().ToString(), x.Message);
                    // The timeout is reset before rethrowing so later reads on the shared stream
                    // block without limit again.
                    stream.ReadTimeout = System.Threading.Timeout.Infinite;                    
                    throw;
                }
            }
            // Reset on success too, so the timeout applies only to this call.
            stream.ReadTimeout = System.Threading.Timeout.Infinite;
            return received;
        }
        else
            throw new InvalidOperationException();

    }


    /// <summary>
    /// Has no timeout or token, so it waits until a '\r' arrives or the device closes.
    /// </summary>
    public async Task<string> ReceiveLineAsync()
    {
        if (stream != null)
        {
            string received = "";
            byte[] bytes = new byte[1024];
            do
            {
                // wait for '\r' at end of string
                int i = await stream.ReadAsync(bytes, 0, bytes.Length);
                if (i == 0) throw new EndOfStreamException("The device closed the connection");
                received += Encoding.ASCII.GetString(bytes, 0, i);
            } while (!received.Contains('\r'));

            return received;
        }
        else
            throw new InvalidOperationException();

    }

    /// <summary>
    /// Creates an unconnected client; a Connect call must follow before any I/O.
    /// </summary>
    public  TcpClient()
    {
        _tcpClient = new System.Net.Sockets.TcpClient();
        s = _tcpClient.Client;
    }

}
