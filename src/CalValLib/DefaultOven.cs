/*
 * Controls an automatic oven over its remote connection. Start and Stop send the configured
 * command strings and track IsRunning locally. GotoTempAsync sets a new setpoint and hands the
 * wait to the injected IDwellStrategy. Start and Stop need a live connection, while GotoTempAsync
 * and Disable connect by themselves and always disconnect at the end. Start must therefore be
 * called on a connected oven before GotoTempAsync.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace CalValLib
{
    public class DefaultOven : AutomaticOven
    {
        /// <summary>
        /// Tracks only what this class has sent. It is never read back from the oven, and it stays
        /// true after GotoTempAsync disconnects.
        /// </summary>
        public bool IsRunning { get; set; } = false;

        public DefaultOven(OvenConfig config, IDwellStrategy strategy) : base(config, strategy) { 
        }
        public DefaultOven(OvenConfig config, IDwellStrategy strategy, ITcpClient client) : base(config, strategy, client) {
        }
        public DefaultOven(OvenConfig config, IDwellStrategy strategy, ITcpClient client, IAsyncDelayer mockWait) : base(config, strategy, client, mockWait) {
        }


        public override void Start()
        {
            if (Connected)
            {
                // A null Start command sends an empty string instead.
                Send(Commands.Start ?? "");
                IsRunning = true;
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public override void Stop()
        {
            if (Connected)
            {
                // Nothing is sent when IsRunning is already false.
                if (IsRunning)
                {
                    Send(Commands.Stop ?? "");
                    IsRunning = false;
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Throws InvalidOperationException unless Start was called and Temperatures is set. The
        /// finally block disconnects even after that throw, a cancellation or a dwell failure. The
        /// 500 ms pause sits between the setpoint and the dwell.
        /// </summary>
        public override async Task GotoTempAsync(float temp, int dwellMinutes, CancellationToken ct)
        {
            var progress = new ProgressEvent(this, $"Oven is going to {temp}C");
            
            if(!Connected)
            {
                Connect();
            }

            try
            {
                if(IsRunning && Temperatures != null)
                {
                    SetPoint(temp);
                    await Delayer.Delay(TimeSpan.FromMilliseconds(500));
                }
                else
                {
                    throw new InvalidOperationException();
                }
                progress.Report(0);

                await Strategy.DwellAsync(dwellMinutes, progress, this, ct);
            }
            finally
            {
                Disconnect();
            }
            Logger.LogLine(LogLevel.Info, Name, $"{Name} is disconnected");
        }

        /// <summary>
        /// Connects if needed so Stop can send its command, then disconnects and publishes
        /// inactive.
        /// </summary>
        public override void Disable()
        {
            if(!Connected) {
                Logger.LogLine(LogLevel.Info, Name, "Oven is not connected, attempting to connect...");
                Connect();
            }

            if(IsRunning)  {
                Logger.LogLine(LogLevel.Info, Name, "Oven is running, attempting to stop...");
                Stop();
            }

            Disconnect();
            Status.Update(this, new OvenStatusEvent(Name, "inactive"));
        }

        /// <summary>
        /// Only checks that a connection can be opened and closed.
        /// </summary>
        public override void Check()
        {
            Status.Update(this, new OvenStatusEvent(Name, "active"));
            Connect();
            Logger.LogLine(LogLevel.Info, Name, "Oven connected, MODE? command not supported...");
            Disconnect();

            Status.Update(this, new OvenStatusEvent(Name, "inactive"));
        }
     }
}
