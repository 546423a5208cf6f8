using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

namespace CalValLib
{
    /// <summary>
    /// Represents the named oven 
    /// </summary>
    public class AutomaticOven : RemoteDevice, IOven
    {
        /// <summary>
        /// Filled field by field from the config in each constructor.
        /// </summary>
        private OvenCommands commands;

        private IDwellStrategy strategy;
        private TemperatureSchedule temperatures;
        private IAsyncDelayer delayer;

        public string Name { get; set; }

        public OvenCommands Commands
        { get { return commands; } }
        public IDwellStrategy Strategy { get => strategy; }
        /// <summary>
        /// Throws InvalidOperationException until ScheduleSet has been called; it never returns
        /// null.
        /// </summary>
        public TemperatureSchedule Temperatures
        {
            get
            {
                if (temperatures != null)
                    return temperatures;
                throw new InvalidOperationException();
            }
        }
        public IAsyncDelayer Delayer { get => delayer; }


        /// <summary>
        /// Each read sends MODE? and waits for a reply line, so it needs an open connection and
        /// costs a round trip.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return CheckMode().Contains("16");
            }
        }

        private string CheckMode()
        {
            Send("MODE?");
            return ReceiveLine();
        }

        /// <summary>
        /// All three constructors copy the same commands; they differ only in where the client and
        /// delayer come from.
        /// </summary>
        public AutomaticOven(OvenConfig config, IDwellStrategy strategy) : base(config.Connection)
        {
            Name = config.Name;
            commands.Start = config.Commands.Start;
            commands.Stop = config.Commands.Stop;
            commands.SetPoint = config.Commands.SetPoint;
            commands.GetPoint = config.Commands.GetPoint;
            commands.ReadTemp = config.Commands.ReadTemp;

            delayer = new AsyncDelayer();
            this.strategy = strategy;
        }

        /// <summary>
        /// mainly here to facilitate unit testing
        /// </summary>
        /// <param name="config"></param>
        /// <param name="client"></param>
        public AutomaticOven(OvenConfig config, IDwellStrategy strategy, ITcpClient client) : base(config.Connection, client)
        {
            Name = config.Name;
            commands.Start = config.Commands.Start;
            commands.Stop = config.Commands.Stop;
            commands.SetPoint = config.Commands.SetPoint;
            commands.GetPoint = config.Commands.GetPoint;
            commands.ReadTemp = config.Commands.ReadTemp;

            delayer = new AsyncDelayer();
            this.strategy = strategy;
        }

        public AutomaticOven(OvenConfig config, IDwellStrategy strategy, ITcpClient client, IAsyncDelayer mockWait) : base(config.Connection, client)
        {
            Name = config.Name;
            commands.Start = config.Commands.Start;
            commands.Stop = config.Commands.Stop;
            commands.SetPoint = config.Commands.SetPoint;
            commands.GetPoint = config.Commands.GetPoint;
            commands.ReadTemp = config.Commands.ReadTemp;
            delayer = mockWait;

            this.strategy = strategy;
        }

        public void ScheduleSet(PointsConfig temps)
        {
            // Replaces any earlier schedule.
            temperatures = new TemperatureSchedule(temps, 1);
        }

        /// <summary>
        /// Start the automatic oven, using the start command from the oven's config settings
        /// </summary>
        public virtual void Start()
        {
            // Requires an open connection. A null command is sent as an empty line, and the reply
            // line is read so it is not left for a later read.
            if (Connected)
            {
                Send(commands.Start??"");
                ReceiveLine();
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Stops the automatic oven, using the stop command from the oven's config settings
        /// </summary>
        public virtual void Stop()
        {
            // Same rules as Start.
            if (Connected)
            {
                Send(commands.Stop??"");
                ReceiveLine();
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Primary logic interface for Oven class, directs temperature and dwell controller to apply desired temperature and dwell time at temperature
        /// </summary>
        /// <param name="temp"> desired temperature to set in automatic oven</param>
        /// <param name="dwellMinutes"> desired length to dwell at oven's temperature</param>
        public virtual async Task GotoTempAsync( float temp, int dwellMinutes, CancellationToken ct )
        {
            // Connects if needed and always disconnects at the end, even if the caller was already
            // connected. The dwell runs inside the try because the strategy reads temperatures
            // back through this oven.
            ProgressEvent progress = new(this, $"Oven is going to {temp}C");

            if (!Connected){
                Connect();
		    }

            try
            {
                // Temperatures throws when unset, so a missing schedule ends here with
                // InvalidOperationException, as does an oven that is not running.
                if ( IsRunning && Temperatures != null )
                {
                    SetPoint(temp);

                    // The setpoint's reply line is read before the pause and the dwell.
                    string prompt = await ReceiveLineAsync(0);
                    Logger.LogLine(LogLevel.Debug, "Oven", "got prompt=" + prompt);
                    await delayer.Delay(TimeSpan.FromMilliseconds(500));
                }
                else
                {
                    throw new InvalidOperationException();
                }

                progress.Report(0);
                await strategy.DwellAsync(dwellMinutes, progress, this, ct);
            }
            finally
            {
                Disconnect();
            }
        }
       /// <summary>
       /// Sends without reading a reply; GotoTempAsync reads it. The temperature is formatted
       /// invariantly.
       /// </summary>
       internal void SetPoint(float temp)
        {
            Send(FormattableString.Invariant($"{commands.SetPoint} {temp}"));
        }

        /// <summary>
        /// Queries the automatic oven to record the ambient temperature inside of it.
        /// </summary>
        /// <returns> the average of the temperatures read from the oven, as a double </returns>
        public virtual async Task<double> GetAveragedTempAsync( int numaverages, CancellationToken ct )
        {
            // Each reply's first comma-separated field is the reading. A failed read is skipped
            // until one read succeeds, and ends the loop after that. So fewer than numaverages
            // values may be averaged. If none succeeds, or numaverages is 0, Average throws
            // InvalidOperationException.
            List<double> readings = new List<double>();
            Logger.LogLine(LogLevel.Debug, "Oven", "enter oven task");
            for (int i = 0; i < numaverages; i++)
            {
                if (ct.IsCancellationRequested)
                    ct.ThrowIfCancellationRequested();

                Send(commands.ReadTemp);

                try
                {
                    string? recv = await ReceiveLineAsync(0);
                    Logger.LogLine(LogLevel.Debug, "Oven", "recv=" + recv);
                    double reading = double.Parse(recv.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[ 0 ], CultureInfo.InvariantCulture);
                    readings.Add(reading);

                    // The one-second pause follows successful reads only.
                    await delayer.Delay(TimeSpan.FromSeconds(1));
                }
                catch (Exception ex)
                {
                    Logger.LogLine(LogLevel.Warning, "Oven", ex.Message);
                    if (readings.Count > 0)
                        break;
                }
            }

            return readings.Average();
        }

        /// <summary>
        /// Method for activating automatic oven and starting its process
        /// </summary>
        public virtual void Enable()
        {
            // Connects, starts the oven and leaves the connection open.
            Connect();
            Start();
            Status.Update(this, new OvenStatusEvent(Name, "active"));
        }

        /// <summary>
        /// Method for turning off automatic oven and finishing its process
        /// </summary>
        public virtual void Disable()
        {
            // IsRunning needs a connection, so one is opened even just to shut down.
            if (!Connected)
            {
                Logger.LogLine(LogLevel.Info, Name, "Oven is not connected, attempting to connect...");
                Connect();
            }

            if ( IsRunning )
            {
                Logger.LogLine(LogLevel.Info, Name, "Oven is running, attempting to stop...");
                Stop();
            }

            Disconnect();
            Status.Update(this, new OvenStatusEvent(Name, "inactive"));
        }

        /// <summary>
        /// Method for checking that the oven can be connected to and answers a mode query
        /// </summary>
        public virtual void Check()
        {
            // Reports active before connecting. It always disconnects and reports inactive
            // afterwards, even when the mode query throws.
            Status.Update(this, new OvenStatusEvent(Name, "active"));
            Connect();
            try
            {
                CheckMode();
            }
            finally
            {
                Disconnect();
                Status.Update(this, new OvenStatusEvent(Name, "inactive"));
            }
        }
    }
}
