/*
 * Waits at an oven temperature until RTD readings are judged stable or the dwell time runs out.
 * Each minute it reads averaged RTD counts and feeds them to a TemperatureStableAlarm. When that
 * alarm and a comparison against the oven's counts-based temperature agree, it calls HandleAlarm;
 * the alarm's stable event sets a flag that ends the loop. Progress is reported after each minute.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalValLib;

namespace CalValLib
{
    internal class AutoDwellStrategy : IDwellStrategy
    {
        IAsyncDelayer delayer;
        IRtd rtd;
        TemperatureStableAlarm stableAlarm;
        /// <summary>
        /// Set only by the alarm's stable event, and cleared after a successful dwell so the next
        /// DwellAsync starts fresh.
        /// </summary>
        bool isStable;

        public AutoDwellStrategy(ScannerConfig scannerCfg)
        {
            IScannerFactory scannerfactory = new ScannerFactory();
            delayer = new AsyncDelayer();
            rtd = scannerfactory.CreateRtdScanner(scannerCfg);
            Logger.LogLine(LogLevel.Info, this.GetType().ToString(), "Created " + rtd.GetType().ToString());
            stableAlarm = new TemperatureStableAlarm(10);
            stableAlarm.RaiseStableEvent += SetIsStable;
            Logger.LogLine(LogLevel.Info, this.GetType().ToString(), "stable temp alarm is armed");
        }

        public async Task DwellAsync(int dwellMinutes, ProgressEvent progress, IOven oven, CancellationToken ct)
        {
            int remaining = dwellMinutes;
            int numUpdateMinutes = 1;
            DateTime endTime = DateTime.Now.AddMinutes(dwellMinutes);

            rtd.Enable();

            // dwellMinutes must be positive, since it is a divisor here. With 60 minutes the first
            // hint is 1 percent over 60 seconds.
            progress.Next = new NextProgress((numUpdateMinutes * 100 / dwellMinutes), numUpdateMinutes * 60);
            progress.Report(0);

            while (remaining > 0)
            {
                if (isStable) break;

                if (ct.IsCancellationRequested)
                    ct.ThrowIfCancellationRequested();

                try
                {
                    await delayer.Delay(TimeSpan.FromMinutes(numUpdateMinutes), ct);
                    double[] readings = await rtd.GetAveragedRtdCountsAsync( ct );
                    stableAlarm.LogTemp(readings);
                    if (stableAlarm.CheckStable())
                    {
                        double countsTemp = await oven.GetAveragedTempAsync(1, ct); // temp in oven here is from RTD counts not thermocouple
                        if (stableAlarm.CheckTemp(oven.Temperatures.CurrentValue, countsTemp))
                            stableAlarm.HandleAlarm();
                    }

                    // Recomputed from wall-clock time and truncated. E.g. with 60 minutes, after
                    // one update remaining is 58, which reports 200/60 = 3 percent with a next
                    // hint of 5.
                    remaining = (int)endTime.Subtract(DateTime.Now).TotalMinutes;

                    progress.Next = new NextProgress(((dwellMinutes - (remaining - numUpdateMinutes)) * 100) / dwellMinutes, numUpdateMinutes * 60);
                    progress.Report((dwellMinutes - remaining) * 100 / dwellMinutes);
                }
                catch (Exception ex)
                {
                    Logger.LogLine(LogLevel.Info, "Oven", ex.Message);
                    rtd.Disable( );
                    // A cancelled token rethrows here; any other error is logged and the loop
                    // keeps going until the deadline.
                    ct.ThrowIfCancellationRequested();
                    remaining = (int)endTime.Subtract(DateTime.Now).TotalMinutes;
                }
            }

            if (isStable)
            {
                Logger.LogLine(LogLevel.Info, "Oven", "Stable temperatures detected, completing temp dwell.");
                progress.Report(100);
                isStable = false; // reset alarm state
            }
            else
                Logger.LogLine(LogLevel.Warning, "Oven", $"{dwellMinutes} minute temperature dwell timed out, temps may not be stable!");

            // The RTD is disabled on both the stable path and the timed-out path.
            rtd.Disable();
        }


        private void SetIsStable(object sender, StableEventArgs e)
        {
            Logger.LogLine(LogLevel.Info, this.GetType().ToString(), e.Msg);
            isStable = true;
        }
    }
}
