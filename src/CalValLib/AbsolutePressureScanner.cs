using System;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace CalValLib
{ 
/// <summary>
/// Represents an absolute pressure scanner on the network
/// </summary>
public class AbsolutePressureScanner : PressureScanner, IScanner
{

   public AbsolutePressureScanner(ScannerConfig config) : base (config)
   {

   }
   public AbsolutePressureScanner(ScannerConfig config, ITcpClient mockClient) : base (config, mockClient)
   {

   }
   public AbsolutePressureScanner(ScannerConfig config, ITcpClient mockClient, IAsyncDelayer mockWait) : base(config,mockClient,mockWait)
   { 
   }
    /// <summary>
    /// The barometric value is formatted with the invariant culture so the decimal separator is
    /// always a period. Completion is logged only after the scanner reports ready.
    /// </summary>
    public override async Task CalzAsync(CancellationToken ct, double baro)
    {
        Send("MCALB " + baro.ToString(CultureInfo.InvariantCulture));

        // the scanner can be slow to answer, so wait for it to report ready
        await WaitForReady(15, ct);

        Logger.LogLine(LogLevel.Info, "Dev", $"{Model}_{SerialNo} completed absolute zero calibration");

    }

}

}
