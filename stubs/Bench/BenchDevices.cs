// Stands in for the bench devices of a CalExpress test: serves each calibrator, scanner (telnet port and
// HTTP file server on port 80), oven and vacuum pump of a TestConfig at the address that the config gives it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalValLib;

namespace Bench;

public class BenchDevices : IDisposable
{
    // what the calibrator was last told to apply, and the oven's set point
    public double Applied { get; set; }
    public float Temperature { get; set; } = 25;
    public List<Scanner> Scanners { get; } = new();

    private readonly List<TcpListener> listeners = new();
    private readonly List<HttpListener> fileServers = new();
    private readonly TextWriter log;

    public BenchDevices(TestConfig config, double[] offsets, double baro, TextWriter log)
    {
        this.log = log;
        foreach (var cal in config.Calibrators)
        {
            var absoluteRanges = config.Scanners.SelectMany(s => s.PortRanges)
                .Where(p => p.CalibratorId == cal.Name && p.Type.Equals("Absolute", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.RangeId).ToHashSet();
            Serve(cal.Name, cal.Connection, new Calibrator(this, absoluteRanges, baro));
        }
        foreach (var scannerConfig in config.Scanners)
        {
            var scanner = new Scanner(this, scannerConfig, offsets);
            Scanners.Add(scanner);
            Serve($"{scannerConfig.Model}_{scannerConfig.SerialNumber}", scannerConfig.Connection, scanner);
            ServeFiles(scannerConfig.Connection.IpAddress, scanner);
        }
        if (config.Oven != null)
            Serve(config.Oven.Name, config.Oven.Connection, new Oven(this, config.Oven));
        if (config.Vacuum != null)
            Serve(config.Vacuum.Name, config.Vacuum.Connection, new Vacuum(config.Vacuum));
    }

    // one command a line in, each answer as one write of lines ending in CR LF
    private void Serve(string name, ConnectionConfig address, IDevice device)
    {
        var listener = new TcpListener(IPAddress.Parse(address.IpAddress), address.TcpPort);
        listener.Start();
        listeners.Add(listener);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var connection = client;
                    var stream = connection.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string? line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        string? reply;
                        lock (device)
                            reply = device.Answer(line.Trim());
                        Log($"{name} < {line.Trim()}" + (reply == null ? "" : $"  > {reply.Split('\r')[0]}"));
                        if (reply != null)
                            await stream.WriteAsync(Encoding.ASCII.GetBytes(reply + "\r\n"));
                    }
                });
            }
        });
    }

    private void ServeFiles(string ipAddress, Scanner scanner)
    {
        var server = new HttpListener();
        server.Prefixes.Add($"http://{ipAddress}:80/");
        server.Start();
        fileServers.Add(server);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await server.GetContextAsync();
                string? content;
                lock (scanner)
                    content = scanner.File(context.Request.Url!.AbsolutePath.TrimStart('/'));
                Log($"http://{ipAddress}{context.Request.Url.AbsolutePath} {(content == null ? 404 : 200)}");
                context.Response.StatusCode = content == null ? 404 : 200;
                await context.Response.OutputStream.WriteAsync(Encoding.ASCII.GetBytes(content ?? ""));
                context.Response.Close();
            }
        });
    }

    private void Log(string line)
    {
        lock (log)
            log.WriteLine(line);
    }

    public void Dispose()
    {
        listeners.ForEach(l => l.Stop());
        fileServers.ForEach(s => s.Close());
    }
}
