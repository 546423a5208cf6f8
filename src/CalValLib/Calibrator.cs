/*
 * Drives a pressure calibrator over TCP by sending text commands and reading replies through the
 * RemoteDevice Send and Receive calls. It keeps four CalRange objects at indexes 0 to 3, an active
 * range index and an active channel, A or B. ScheduleSet enables ranges, and FirstRange and
 * NextRange walk the enabled ones. Each range command is prefixed with the one-based
 * ActiveRangeId. Moves to a pressure, vent or autozero are followed by a loop that polls once per
 * delay tick until the instrument agrees or the tick count runs out. Check connects, reads the
 * transducer limits and verifies every enabled schedule against them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System;
using System.Globalization;

namespace CalValLib
{
    public partial class Calibrator : RemoteDevice, ICalibrator
    {

        /// <summary>
        /// Each constructor fills ranges with exactly this many CalRange objects.
        /// </summary>
        private const int MAXRANGES = 4;

        public string Name { get; set; }

        /// <summary>
        /// Index and Id differ by one: activeRangeNdx 2 is ActiveRangeId 3.
        /// </summary>
        public CalRange ActiveRange { get { return ranges[activeRangeNdx]; } }
        public int ActiveRangeId { get { return activeRangeNdx + 1; } }

        public int NumSchedulePoints { get; set; } = 0;
        public int NumActiveSchedules { get; set; } = 0;

        protected CalRange[] ranges = new CalRange[MAXRANGES];
        private int activeRangeNdx = 0;
        /// <summary>
        /// Set by activeChannelUpdate; it starts as A, which matches range index 0.
        /// </summary>
        private string activeChannel = "A";
        /// <summary>
        /// Every wait in this class goes through this delayer, so it decides how long each poll
        /// tick takes.
        /// </summary>
        public IAsyncDelayer Delayer;

        /// <summary>
        /// All three constructors build the same four ranges; they differ only in the TCP client
        /// and the delayer they install.
        /// </summary>
        public Calibrator(CalibratorConfig config) : base(config.Connection) {
            Name = config.Name;
            for (int i = 0; i < MAXRANGES; i++)
            {
                ranges[i] = new CalRange(i);
            }
            Delayer = new AsyncDelayer();
        }

        public Calibrator(CalibratorConfig config, IAsyncDelayer mockDelayer, ITcpClient mockClient) : base(config.Connection, mockClient) {
            Name = config.Name;
            for (int i = 0; i < MAXRANGES; i++)
            {
                ranges[i] = new CalRange(i);
            }
            Delayer = mockDelayer;
        }

        public Calibrator(CalibratorConfig config, ITcpClient mockClient) : base(config.Connection, mockClient) {
            Name = config.Name;
            for (int i = 0; i < MAXRANGES; i++)
            {
                ranges[i] = new CalRange(i);
            }
            Delayer = new AsyncDelayer();
        }

        /// <summary>
        /// Sends STABLE? on every read. When disconnected, CheckStable returns ERROR, so this is
        /// false.
        /// </summary>
        public bool IsStable => CheckStable().Contains("YES");

        public double BarometricPressure
        {
            get => throw new System.NotImplementedException();
            set => throw new System.NotImplementedException();
        }

        /// <summary>
        /// ndx is zero-based; a value outside 0-3 throws IndexOutOfRangeException from the array.
        /// </summary>
        public CalRange RangeFromNdx(int ndx)
        {
            return ranges[ndx];
        }

        /// <summary>
        /// Publishes the active status before connecting, then selects the first enabled range.
        /// FirstRange throws IndexOutOfRangeException if ScheduleSet never enabled a range.
        /// </summary>
        public virtual async Task Enable(CancellationToken ct)
        {
            Status.Update(this, new CalibratorStatusEvent(Name, "active"));

            Connect();
            FirstRange();
        }

        /// <summary>
        /// A target of exactly 0 goes to GotoZeroAsync, which vents and then traps. Any other value
        /// is sent as a signed setpoint. A stability timeout is logged and swallowed, so the method
        /// returns normally in both cases.
        /// </summary>
        public virtual async Task GotoPressureAsync(double thisPressure, int timeout, CancellationToken ct)
        {
            if (thisPressure == 0)
            {
                await GotoZeroAsync(timeout, ct);
            }
            else
            {
                var progress = new ProgressEvent(this, $"Applying {Math.Round(thisPressure, 4)} PSI to range {ActiveRangeId}, waiting for stable");
                // The sign goes into the command and the magnitude into the number: -3.25 PSI on
                // range 2 becomes 2GN 3.25, and 15 PSI becomes 2GP 15. Invariant formatting keeps
                // a dot as the decimal separator whatever the machine culture.
                string gaugeDiffSign = thisPressure < 0 ? "GN" : "GP";
                string cmd = FormattableString.Invariant($"{ActiveRangeId}{gaugeDiffSign} {Math.Abs(thisPressure)}");
                Logger.LogLine(LogLevel.Info, "Calibrator", $"Sending command: {cmd}");

                Send(cmd);
                Receive();
                Logger.LogLine(LogLevel.Info, "Calibrator", $"Sending calibrator to {thisPressure:0.0000} PSI");

                try
                {
                    await WaitForStable(timeout, progress, ct);
                }
                catch (TimeoutException)
                {
                    Logger.LogLine(LogLevel.Warning, "Calibrator", $"Timed out waiting for stable");
                }
            }
        }

        /// <summary>
        /// Zeroing has two stages. First it vents with ZO and waits for stable. Then it switches to
        /// MEASURE, pauses 2 s and waits for stable again. Each stage gets the full timeout, so the
        /// worst case is about twice timeout ticks plus the pause.
        /// </summary>
        public virtual async Task GotoZeroAsync(int timeout, CancellationToken ct)
        {
            Send($"{ActiveRangeId}ZO");
            Receive();
            var progress = new ProgressEvent(this, $"Venting range {ActiveRangeId}, waiting for stable");
            
            try
            {
                await WaitForStable(timeout, progress, ct);
            }
            catch (TimeoutException)
            {
                Logger.LogLine(LogLevel.Warning, "Calibrator", $"Timed out waiting for stable");
            }
            Send("MEASURE");
            await Delayer.Delay(TimeSpan.FromSeconds(2));
            try
            {
                progress.Msg = $"Trapping range {ActiveRangeId}, waiting for stable";
                await WaitForStable(timeout, progress, ct);
            }
            catch (TimeoutException)
            {
                Logger.LogLine(LogLevel.Warning, "Calibrator", $"Timed out waiting for stable");
            }
        }

        /// <summary>
        /// Returns at once without doing anything when not connected. Otherwise it polls STABLE?
        /// after each 1 s delay, up to timeout polls, and needs four YES replies in a row. Any
        /// other reply resets that run and logs an RP reading. It throws TimeoutException when the
        /// polls run out and OperationCanceledException on cancellation.
        /// </summary>
        public async Task WaitForStable(int timeout, ProgressEvent p, CancellationToken ct)
        {
            int ctr = 0;
            int NumConsecutiveYesResponses = 0;

            if (Connected)
            {
                do
                {
                    if (ct.IsCancellationRequested)
                    {
                        ct.ThrowIfCancellationRequested();
                    }
                    await Delayer.Delay(TimeSpan.FromSeconds(1));
                    Send("STABLE?");
                    var response = await ReceiveAsync();
                    if(response.Contains("YES"))
                    {
                        if (4 == ++NumConsecutiveYesResponses)
                        {
                            p.Report(100);
                            return;
                        }
                        else {
                            // Progress is the integer percent of polls used: with timeout 120 and
                            // ctr 30 this reports 25.
                            p.Report(ctr * 100 / timeout);
                        }
                    }
                    else
                    {
                        // Request RP data from calibrator
                        NumConsecutiveYesResponses = 0;
                        Send($"{ActiveRangeId}RP");
                        var rp_data = await ReceiveAsync();
                        Logger.LogLine(LogLevel.Info, Name, rp_data);
                        p.Report(ctr * 100 / timeout);
                    }
                } while (++ctr < timeout);
                Logger.LogLine(LogLevel.Warning, "Calibrator", $"Timed out waiting for stable");
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// Returns the raw reply, or ERROR without sending anything when disconnected.
        /// </summary>
        private string CheckStable()
        {
            if (Connected)
            {
                Send($"STABLE?");
                return Receive();
            }
            else
            {
                return "ERROR";
            }
        }

        /// <summary>
        /// range is one-based (1-4). The totals grow only when a schedule is actually added: a
        /// duplicate config returns 0, and so does a config with NumPoints 0. Example:
        /// ScheduleSet(2, config with 11 points) adds to ranges[1], so NumSchedulePoints rises by
        /// 11 and NumActiveSchedules by 1.
        /// </summary>
        public void ScheduleSet(int range, PressPointsConfig config)
        {
            int address = range - 1;
            int result = ranges[address].PressureScheduleSet(config);
            if (result != 0)
            {
                NumSchedulePoints += result;
                NumActiveSchedules ++;
            }
        }

        /// <summary>
        /// Sends Autozero once, then polls Autozero? each tick until the reply contains 0,0,0,0, up
        /// to timeout polls. Running out of polls throws TimeoutException. Nothing is sent when
        /// disconnected.
        /// </summary>
        public async Task AutozeroAsync(int timeout, CancellationToken ct)
        {
            var progress = new ProgressEvent(this, $"Performing Autozero");
            int ctr = 0;

            if (Connected)
            {
                // CPC6000 will blow pressure on TRIG, so this will accept whatever is in cal transducer port
                Send($"Autozero");
                do
                {
                    if (ct.IsCancellationRequested)
                    {
                        ct.ThrowIfCancellationRequested();
                    }
                    await Delayer.Delay(TimeSpan.FromSeconds(1));
                    Send("Autozero?");
                    var response = await ReceiveAsync();
                    if (response.Contains("0,0,0,0"))
                    {
                        progress.Report(100);
                        return;
                    }
                    else
                    {
                        progress.Report(ctr * 100 / timeout);
                    }
                } while (++ctr < timeout);
                Logger.LogLine(LogLevel.Warning, "Calibrator", $"Timed out waiting for Autozero to complete");
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// Vents the active range and waits up to 120 stability polls; a timeout is only logged.
        /// The whole step is skipped when disconnected.
        /// </summary>
        public virtual async Task Vent(CancellationToken ct = default)
        {
            if (Connected)
            {
                Send($"{ActiveRangeId}ZO");
                Receive();
                var progress = new ProgressEvent(this, $"Venting calibrator range {ActiveRangeId}, waiting for stable");
                try
                {
                    await WaitForStable(120, progress, ct);
                }
                catch (TimeoutException)
                {
                    Logger.LogLine(LogLevel.Warning, "Calibrator", $"Timed out waiting for stable");
                }
            }
        }

        /// <summary>
        /// Query the pressure that the calibrator is currently producing numaverages times
        /// </summary>
        /// <param name="numaverages"></param>
        /// <returns>The average of the samples</returns>
        public virtual async Task<double> GetAveragedPressureAsync(int numaverages, CancellationToken ct)
        {
            var actual_pr_list = new List<double>();
            for (int i = 0; i < numaverages; i++)
            {
                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }
                Send($"{ActiveRangeId}RP");
                var rp_string = await ReceiveAsync();
                // Only the first whitespace-separated token is read as the pressure. An empty
                // reply or a non-numeric first token makes this throw.
                var rp_tokens = rp_string.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var pressure = double.Parse(rp_tokens[0], CultureInfo.InvariantCulture);
                actual_pr_list.Add(pressure);
                await Delayer.Delay(TimeSpan.FromSeconds(1));
            }
            Logger.LogLine(LogLevel.Info, Name, "Actual RP results:\n" + (string.Join("\n", actual_pr_list)));
            // With numaverages 0 the list is empty and Average throws InvalidOperationException.
            return actual_pr_list.Average();
        }

        /// <summary>
        /// Scans from index 0 for the first enabled range. If none is enabled, it resets the index
        /// to 0 and throws IndexOutOfRangeException. Otherwise it always resends the channel for
        /// that range.
        /// </summary>
        public virtual void FirstRange()
        {
            activeRangeNdx = 0;
            while (activeRangeNdx < MAXRANGES)
            {
                if (ranges[activeRangeNdx].Enabled)
                    break;
                activeRangeNdx++;
            }
            if (activeRangeNdx == MAXRANGES)
            {
                activeRangeNdx = 0;
                throw new IndexOutOfRangeException();
            }
            activeChannelUpdate();
        }

        /// <summary>
        /// Moves to the next enabled range after the current one. Running past index 3 resets the
        /// index to 0 and throws IndexOutOfRangeException, which Check uses to end its walk. The
        /// CHAN command is sent only when the move crosses between indexes 0-1 and 2-3.
        /// </summary>
        public virtual void NextRange()
        {
            var prevRangeNdx = activeRangeNdx;
            while (++activeRangeNdx < MAXRANGES && !ranges[activeRangeNdx].Enabled)
            {
                // Find next enabled range
            }
            if (activeRangeNdx == MAXRANGES)
            {
                activeRangeNdx = 0;
                throw new IndexOutOfRangeException();
            }
            if (toggleChannel(prevRangeNdx, activeRangeNdx))
            {
                activeChannelUpdate();
            }
        }

        /// <summary>
        /// Vents only when connected and the instrument says it is not vented. It then always
        /// disconnects and publishes inactive.
        /// </summary>
        public virtual async Task Disable(CancellationToken ct)
        {
            if (Connected && IsControlling())
            {
                await Vent();
            }
            Disconnect();
            Status.Update(this, new CalibratorStatusEvent(Name, "inactive"));
        }

        /// <summary>
        /// True unless the VENT? reply contains YES.
        /// </summary>
        internal bool IsControlling()
        {
            Send("VENT?");
            if(Receive().Contains("YES"))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Indexes 0 and 1 map to channel A and any other index to B, so ranges 1-2 are on A and
        /// ranges 3-4 are on B. activeChannel is updated even when disconnected; only the CHAN
        /// command needs a connection.
        /// </summary>
        void activeChannelUpdate()
        {
            if ((activeRangeNdx == 0) ||
                (activeRangeNdx == 1) ||
                (activeRangeNdx == 4) ||
                (activeRangeNdx == 5))
            {
                activeChannel = "A";
            }
            else
            {
                activeChannel = "B";
            }
            if (this.Connected)
            {
                Send($"CHAN {activeChannel}");
            }
        }

        /// <summary>
        /// True when the two indexes fall on different sides of 2. For example, 1 to 2 toggles, but
        /// 0 to 1 or 2 to 3 does not.
        /// </summary>
        bool toggleChannel(int currNdx, int activeRangeNdx)
        {
            bool isToggleAToB = ((currNdx < 2) && (activeRangeNdx >= 2));
            bool isToggleBToA = ((currNdx >= 2) && (activeRangeNdx < 2));
            return (isToggleAToB || isToggleBToA);
        }

        /// <summary>
        /// Checks that the hardware can serve every enabled schedule. Each failure path disconnects
        /// before throwing InvalidConfigurationException. On success it disconnects and publishes
        /// inactive.
        /// </summary>
        public virtual void Check()
        {
            Connect();
            Status.Update(this, new CalibratorStatusEvent(Name, "active"));
            Send("ID?");
            MensorCpcHwAttrs attrs;
            // A CPC6050 reports both channels in one listconfig reply. Other models are switched
            // to each channel in turn and asked for listrange.
            if (ReceiveLine().Contains("CPC6050"))
            {
                Send("listconfig?");
                attrs = new MensorCpcHwAttrs(ReceiveLine());
            }
            else
            {
                string[] resp = new string[2];

                Send("CHAN A");
                Send("CHAN?");
                // Reads the range list only after CHAN? confirms channel A; otherwise it
                // disconnects and throws.
                if (ReceiveLine().Contains("A"))
                {
                    Send("listrange?");
                    resp[0] = ReceiveLine();
                    if(resp[0].Contains("NO INSTALLED SENSORS")) 
                    {
                        Disconnect();
                        throw new InvalidConfigurationException($"No transducer detected in CHAN A");
                    }
                }
                else
                {
                    Disconnect();
                    throw new InvalidConfigurationException($"Calibrator did not switch to CHAN A");
                }

                Send("CHAN B");
                Send("CHAN?");
                if (ReceiveLine().Contains("B"))
                {
                    Send("listrange?");
                    resp[1] = ReceiveLine();
                    if (resp[1].Contains("NO INSTALLED SENSORS"))
                    {
                        Disconnect();
                        throw new InvalidConfigurationException($"No transducer detected in CHAN B");
                    }
                }
                else
                {
                    Disconnect();
                    throw new InvalidConfigurationException($"Calibrator did not switch to CHAN B");
                }
                attrs = new MensorCpcHwAttrs(resp);
            }

            // Having no enabled range is treated as a failure here too; the connection is closed
            // before rethrowing.
            try
            {
                FirstRange();
            }
            catch (IndexOutOfRangeException)
            {
                Disconnect();
                throw;
            }
            while (true)
            {
                // Picks the channel attributes for the active range, using the activeChannel that
                // FirstRange or NextRange set.
                MensorCpcChannelAttrs calDevice = activeChannel == "A" ? attrs.chanA : attrs.chanB;
                // Enabled ranges always hold at least one schedule, so this getter does not throw
                // here.
                foreach (var schedule in ActiveRange.PressureSchedules)
                {
                    if (calDevice == null)
                    {
                        Disconnect();
                        throw new InvalidConfigurationException($"No transducers found in CHAN{activeChannel} for range id {ActiveRangeId}");
                    }
                    // Range ids 1 and 3 need at least two RangeMax entries and are checked against
                    // the last one, the secondary transducer. Ids 2 and 4 are checked against the
                    // first entry. Example: with RangeMax [100, 30], a range-1 schedule with Max
                    // 50 fails, while a range-2 schedule with Max 50 passes.
                    if (ActiveRangeId == 1 || ActiveRangeId == 3)
                    {
                        if (calDevice.RangeMax.Count < 2)
                        {
                            Disconnect();
                            throw new InvalidConfigurationException($"No secondary transducer found in CHAN{activeChannel} for range id {ActiveRangeId}");
                        }
                        else if (schedule.Config.Max > calDevice.RangeMax.Last())
                        {
                            Disconnect();
                            throw new InvalidConfigurationException($"Pressure point {schedule.Config.Max}PSI exceeds the max rating of the secondary transducer in CHAN{activeChannel}");
                        }
                    }
                    else
                    {
                        if (schedule.Config.Max > calDevice.RangeMax.First())
                        {
                            Disconnect();
                            throw new InvalidConfigurationException($"Pressure point {schedule.Config.Max}PSI exceeds the max rating of the primary transducer in CHAN{activeChannel}");
                        }
                    }
                }
                // Apart from the throws above, the loop ends only when NextRange throws
                // IndexOutOfRangeException after the last enabled range.
                try
                {
                    NextRange();
                }
                catch (IndexOutOfRangeException)
                {
                    break;
                }
            }

            Disconnect();
            Status.Update(this, new CalibratorStatusEvent(Name, "inactive"));
        }
    }
}
