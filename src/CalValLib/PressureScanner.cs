/*
 * Drives a networked pressure scanner with text commands over the RemoteDevice connection, and
 * fetches its files through an HTTP file server. Each configured port range gets its own CalData
 * store. PortRangeEnableCal or PortRangeEnableVal picks the ranges whose pressures match a points
 * config and sends EU 0 or EU 1. ScanAsync averages frames into the shared frame field, and
 * LogPoint then records that frame into every enabled range, so a scan must come before each
 * LogPoint. After collection, ProcessCalDataAsync has the scanner fit and save coefficients, and
 * ProcessValData writes the validation results to XML.
 */
using System.Globalization;
using System.Text;
using System.Xml.Serialization;

namespace CalValLib;

/// <summary>
/// Represents a pressure scanner on the network: commands over telnet, its files over HTTP
/// </summary>
public class PressureScanner : RemoteDevice, IScanner
{
    /// <summary>
    /// A port range of the scanner and the data collected for it
    /// </summary>
    private class PortRange(PortConfig config)
    {
        public PortConfig Config { get; } = config;
        /// <summary>
        /// The range's base channel and channel count are cast to int to size its CalData.
        /// </summary>
        public CalData Data { get; } = new CalData((int)config.BaseChannel, (int)config.NumChannels);
    }

    /// <summary>
    /// Holds every configured range for the life of the object; enabledRanges is the subset chosen
    /// by the last PortRangeEnable call, and it starts empty, so LogPoint records nothing until one
    /// has run.
    /// </summary>
    private readonly List<PortRange> ranges;
    private readonly IAsyncDelayer delayer;
    private readonly IFiles files;
    private List<PortRange> enabledRanges = new();
    private bool calibrating;
    /// <summary>
    /// Holds the average of the last ScanAsync and stays null until the first scan; LogPoint,
    /// DumpPoint and RtdScanner dereference it with !, so they need a completed scan first.
    /// </summary>
    protected ScanFrame? frame;

    public string Model { get; set; }
    public string SerialNo { get; set; }

    public bool IsReady
    {
        get
        {
            // Needs an open connection: it blocks on one reply line, and any reply that contains
            // READY counts as ready.
            Send("STATUS");
            return ReceiveLine().Contains("READY");
        }
    }

    public PressureScanner(ScannerConfig config) : base(config.Connection)
    {
        Model = config.Model;
        SerialNo = config.SerialNumber.ToString();
        // Creates one PortRange, with its own empty CalData, for each configured range, in config
        // order.
        ranges = config.PortRanges.Select(p => new PortRange(p)).ToList();
        delayer = new AsyncDelayer();
        files = new HttpFileServer(IpAddress, Model);
    }

    public PressureScanner(ScannerConfig config, ITcpClient mockClient) : this(config, mockClient, new AsyncDelayer())
    {
    }

    /// <summary>
    /// Same setup as the first constructor, with the given client and delayer; because this base
    /// constructor leaves ownsClient false, Connect reuses this client instead of replacing it.
    /// </summary>
    public PressureScanner(ScannerConfig config, ITcpClient mockClient, IAsyncDelayer mockWait) : base(config.Connection, mockClient)
    {
        Model = config.Model;
        SerialNo = config.SerialNumber.ToString();
        ranges = config.PortRanges.Select(p => new PortRange(p)).ToList();
        delayer = mockWait;
        files = new HttpFileServer(IpAddress, Model);
    }

    public void Enable()
    {
        Connect();
        Status.Update(this, new ScannerStatusEvent($"{Model}_{SerialNo}", "active"));
    }

    public void Disable()
    {
        Disconnect();
        Status.Update(this, new ScannerStatusEvent($"{Model}_{SerialNo}", "inactive"));
    }

    public void SetUpDevice()
    {
        Connect();
        // each scan sends as many frames as the marshallers average
        SetVariable("FPS", Marshaller.NUMAVG.ToString());
        Disconnect();
    }

    public void SetVariable(string key, string val)
    {
        // No reply is read, and Send appends CR LF to the command.
        Send($"SET {key} {val}");
    }

    public bool Matches(int activeRangeId) => ranges.Any(r => r.Config.RangeId == activeRangeId);

    /// <summary>
    /// The floats are compared exactly, so min and max must be the very values in the range's
    /// config.
    /// </summary>
    public bool MatchesScheduleCal(float min, float max) =>
        ranges.Any(r => r.Config.CalPressures.Min == min && r.Config.CalPressures.Max == max);

    public bool MatchesScheduleVal(float min, float max) =>
        ranges.Any(r => r.Config.ValPressures.Min == min && r.Config.ValPressures.Max == max);

    // a calibration collects raw counts
    public void PortRangeEnableCal(PointsConfig config)
    {
        // Replaces the earlier selection; ranges whose calibration pressures differ from config
        // get no points until they are enabled again.
        enabledRanges = ranges.Where(r => r.Config.CalPressures.Equals(config)).ToList();
        calibrating = true;
        SetVariable("EU", "0");
    }

    // a validation collects engineering units
    public void PortRangeEnableVal(PointsConfig config)
    {
        enabledRanges = ranges.Where(r => r.Config.ValPressures.Equals(config)).ToList();
        calibrating = false;
        SetVariable("EU", "1");
    }

    public async Task WaitForReady(int timeout, CancellationToken ct)
    {
        // Each attempt sends STATUS and waits for the reply; after a failed attempt it waits one
        // second. For example, a timeout of 15 makes at most 15 attempts before the
        // TimeoutException. A timeout of 0 or less throws without asking.
        for (int i = 0; i < timeout; i++)
        {
            if (IsReady)
                return;
            await delayer.Delay(TimeSpan.FromSeconds(1), ct);
        }
        throw new TimeoutException($"{Model}_{SerialNo} was not ready after {timeout} seconds");
    }

    public virtual async Task CalzAsync(CancellationToken ct, double baro = 0)
    {
        Send("CALZ");
        await WaitForReady(15, ct);
        Logger.LogLine(LogLevel.Info, "Dev", $"{Model}_{SerialNo} completed zero calibration");
    }

    /// <summary>
    /// Scans NUMAVG frames and keeps their average
    /// </summary>
    public async Task ScanAsync(CancellationToken ct)
    {
        Send("SCAN");
        var received = new StringBuilder();
        string[] lines;
        do
        {
            // Cancellation is checked only between reads, so ct does not interrupt a read that is
            // waiting.
            ct.ThrowIfCancellationRequested();
            var chunk = await ReceiveAsync();
            if (chunk.Length == 0)
                throw new IOException($"{Model}_{SerialNo} closed the connection during a scan");
            received.Append(chunk);
            // The whole buffer is split again after each chunk. A FRAME line counts only once its
            // '\n' has arrived, because the split then leaves the '\r' at its end; a partial line
            // at the end is ignored until it is complete.
            lines = received.ToString().Split('\n').Where(l => l.StartsWith("FRAME") && l.EndsWith('\r')).ToArray();
        } while (lines.Length < Marshaller.NUMAVG);

        // FRAME <number> <pressure of each channel> <temperature of each channel>
        var values = lines.Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(2).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
        // Each row drops the FRAME word and the frame number and holds pressures, then
        // temperatures, so half of it is channels: 32 values give 16 channels.
        var channels = values[0].Length / 2;
        // Averages column by column over every complete frame received, which can be more than
        // NUMAVG: pressures of 100 and 102 in channel 0 give 101.
        var average = Enumerable.Range(0, values[0].Length).Select(i => values.Average(v => v[i])).ToArray();
        frame = new ScanFrame(average[..channels], average[channels..]);
    }

    public void LogPoint(double actual, double target)
    {
        foreach (var range in enabledRanges)
            range.Data.LogPoint(frame!, actual, target);
        DumpPoint(actual, target, 0);
    }

    public void LogPoint(double actual, double target, double temp, uint tempNdx)
    {
        foreach (var range in enabledRanges)
            range.Data.LogPoint(frame!, actual, target, temp, tempNdx);
        DumpPoint(actual, target, temp);
    }

    private void DumpPoint(double actual, double target, double temp)
    {
        // Writes only while calibrating, and only when a reporter is hooked; the line is target,
        // actual, temp, then each averaged pressure.
        if (calibrating)
            Report.DumpLine?.Invoke(SerialNo, $"{target},{actual},{temp},{string.Join(",", frame!.Press)}");
    }

    public Task UploadTempTable()
    {
        // Covers every range, not only the enabled ones; each row goes out as one command with no
        // reply read, so the task is already complete.
        foreach (var range in ranges)
            foreach (var temp in new TempTable(range.Data))
                Send(temp.ToString());
        return Task.CompletedTask;
    }

    public Task UploadInsertTable()
    {
        foreach (var range in ranges)
            foreach (var insert in new InsertTable(range.Data))
                Send(insert.ToString());
        return Task.CompletedTask;
    }

    public Task DownloadLeastSqCoefficients() => DownloadCoefficientsAsync("CAL");

    public async Task ProcessCalDataAsync(int numTemps)
    {
        Logger.LogLine(LogLevel.Info, "Dev", $"Processing calibration data of {numTemps} temperatures for {Model}_{SerialNo}");
        // Opens its own connection and closes it even when a step throws. The tables are uploaded
        // before the FILL that fits them. numTemps is only logged.
        Connect();
        try
        {
            await UploadTempTable();
            await UploadInsertTable();
            await DownloadLeastSqCoefficients();
        }
        finally
        {
            Disconnect();
        }
    }

    /// <summary>
    /// The single temperature counterpart of ProcessCalDataAsync, for the field calibration coefficients
    /// </summary>
    public async Task ProcessFieldCalDataAsync()
    {
        Connect();
        try
        {
            await UploadInsertTable();
            await DownloadCoefficientsAsync("FC");
        }
        finally
        {
            Disconnect();
        }
    }

    // the scanner fits the uploaded tables by least squares and answers with the coefficients
    private async Task DownloadCoefficientsAsync(string table)
    {
        // The first chunk returned by ReceiveAsync after FILL is logged as the coefficients, then
        // SAVE stores the table.
        Send($"FILL {table}");
        Logger.LogLine(LogLevel.Info, "Dev", $"{Model}_{SerialNo} {table} coefficients:\n{await ReceiveAsync()}");
        Send($"SAVE {table}");
    }

    public void ProcessValData(string path)
    {
        // Skips ranges without points; each range that has points needs a Tolerance, or .Value
        // throws InvalidOperationException.
        var validated = ranges.Where(r => r.Data.NumPoints > 0)
            .Select(r => new ValidationRange(r.Data, r.Config.NPRMax, r.Config.Tolerance!.Value)).ToList();
        // FileMode.Create overwrites any earlier Val file for this serial number.
        using var stream = new FileStream($"{path}/Val_{SerialNo}.xml", FileMode.Create);
        new XmlSerializer(typeof(ValidationData)).Serialize(stream, new ValidationData(Model, SerialNo, validated));
    }

    public Task DownloadFile(string basepath, string filename) => files.DownloadAsync(basepath, filename);
}
