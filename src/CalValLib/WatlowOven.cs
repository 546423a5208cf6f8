/*
 * Drives a Watlow oven controller over the connection inherited from AutomaticOven and tracks
 * locally whether it was started. GotoTempAsync writes a setpoint, reads it back until the
 * controller echoes the same value, then hands off to the dwell strategy. GetAveragedTempAsync
 * polls readings and averages them. Start and Stop need an open connection, while GotoTempAsync,
 * Enable, Disable and Check open one themselves; of these, all but Enable close it again before
 * returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace CalValLib
{
    public class WatlowOven : AutomaticOven
    {
        /// <summary>
        /// Set only by Start and Stop here; never read back from the controller.
        /// </summary>
        public bool IsRunning { get; set; }

        public WatlowOven(OvenConfig config, IDwellStrategy strategy) :
            base(config, strategy)
        {
        }

        public WatlowOven(OvenConfig config, IDwellStrategy strategy, ITcpClient client) :
           base(config, strategy, client)
        {
        }

        public WatlowOven(OvenConfig config, IDwellStrategy strategy, ITcpClient client, IAsyncDelayer mockWait) :
           base(config, strategy, client, mockWait)
        {
        }

        /// <summary>
        /// Throws InvalidOperationException when not connected; a null Start command is sent as an
        /// empty string.
        /// </summary>
        public override void Start()
        {
            if (this.Connected)
            {
                this.Send(Commands.Start ?? "");
                this.IsRunning = true;
            }
            else
                throw new InvalidOperationException();
        }

        /// <summary>
        /// Sends Stop only if Start was recorded, so repeated calls do nothing more. It still
        /// throws when disconnected.
        /// </summary>
        public override void Stop()
        {
            if (this.Connected)
            {
                if (this.IsRunning)
                {
                    this.Send(Commands.Stop ?? "");
                    this.IsRunning = false;
                }
            }
            else
                throw new InvalidOperationException();
        }

        /// <summary>
        /// Requires a recorded Start and a non-null schedule, or it throws. The connection is
        /// closed in finally either way, so callers must reconnect before sending further commands.
        /// </summary>
        public override async Task GotoTempAsync(float temp, int dwellMinutes, CancellationToken ct)
        {
            var progress = new ProgressEvent(this, $"Oven is going to {temp}C");
       
            if (!this.Connected)
                this.Connect();

            try
            {
                if (this.IsRunning && Temperatures != null)
                {
                    // A read timeout or unparsable reply inside the inner try is logged and the
                    // loop repeats. The loop ends only on an exact echo or on an exception from
                    // SetPoint, Send or the delay.
                    while (true)
                    {
                        SetPoint(temp);
                        await Delayer.Delay(TimeSpan.FromSeconds(1), ct);
                        Send(Commands.GetPoint);

                        try
                        {
                            // Float equality on the invariant-culture parse: for 25.5, the replies
                            // "25.5" and "25.50" match but "25.4999" does not.
                            if (float.Parse(await ReceiveLineAsync(1000), CultureInfo.InvariantCulture) == temp)
                            {
                                Logger.LogLine(LogLevel.Info, "Oven", "Temp point set successfully!");
                                break;
                            }
                        }
                        catch (Exception ex) 
                        { 
                            Logger.LogLine(LogLevel.Warning, "Oven", ex.Message);
                        }
                    }

                    // Progress restarts at 0, and the dwell strategy receives the same event and
                    // this oven.
                    progress.Report(0);
                    await this.Strategy.DwellAsync(dwellMinutes, progress, this, ct);
                }
                else
                    throw new InvalidOperationException();
            }
            finally
            {
                this.Disconnect();
            }
        }

        /// <summary>
        /// Takes up to numaverages readings, pausing a second after each. The pause ignores ct, but
        /// cancellation is checked before each request. A failed read ends the loop once any
        /// reading exists; otherwise that attempt is used up. E.g. 24.9 and 25.1 followed by a
        /// failure return 25.0. No connection is opened here.
        /// </summary>
        public override async Task<double> GetAveragedTempAsync(int numaverages, CancellationToken ct)
        {
            var readings = new List<double>();

            for (int i = 0; i < numaverages; i++)
            {
                if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();

                Send(Commands.ReadTemp);

                try
                {
                    var recv = await ReceiveLineAsync(1000);
                    Logger.LogLine(LogLevel.Debug, "Oven", $"recv={recv}");
                    var val = double.Parse(recv, CultureInfo.InvariantCulture);
                    readings.Add(val);
                    await Delayer.Delay(TimeSpan.FromSeconds(1));
                }
                catch (Exception ex)
                {
                    Logger.LogLine(LogLevel.Warning, "Oven", ex.Message);
                    // This might happen if we set a point or change a mode while getting an averaged temp
                    // If we don't have readings, the oven can't stabilize so we should throw an exception
                    if (readings.Count > 0)
                        break;
                }
            }
            // With no readings, Average throws InvalidOperationException.
            var a = readings.Average();
            Logger.LogLine(LogLevel.Info, "Oven", "exiting read temp task");

            return a;
        }

        /// <summary>
        /// Leaves the connection open after starting; Start throws if Connect left it disconnected.
        /// </summary>
        public override void Enable()
        {
            Connect();
            Start();
            Status.Update(this, new OvenStatusEvent(Name, "active"));
        }

        public override void Disable()
        {
            // Stop throws when disconnected, so the connection is opened first.
            if (!Connected)
            { 
                Logger.LogLine(LogLevel.Info, Name, "Oven is not connected, attempting to connect..."); 
                Connect();
            }
            Stop();
            Disconnect();
            Status.Update(this, new OvenStatusEvent(Name, "inactive"));
        }

        /// <summary>
        /// Only opens and closes the connection; no command is sent, and the status is set active
        /// before and inactive after.
        /// </summary>
        public override void Check()
        {
            Status.Update(this, new OvenStatusEvent(Name, "active"));
            Connect();
            Logger.LogLine(LogLevel.Info, Name, "Oven connected, Watlow controller, MODE? command not supported...");
            Disconnect();
            Status.Update(this, new OvenStatusEvent(Name, "inactive"));
        }
    }
}
