/*
 * Zeroes a differential or gauge range. It first vents and traps the calibrator through
 * GotoZeroAsync with a 120-poll timeout. It then runs CalzAsync on every scanner concurrently,
 * alongside a progress task, and finishes when all of them have completed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace CalValLib
{
    internal class DifferentialZeroer : IZeroable
    {
        public async Task Do(ICalibrator calibrator, List<IScanner> devices, CancellationToken ct)
        {
            var calzTasks = new List<Task>();

            var progress = new ProgressEvent(this, $"Performing zero offset calibration for range {calibrator.ActiveRangeId}");
            await calibrator.GotoZeroAsync(120, ct);
            foreach (var device in devices)
            {
                calzTasks.Add(device.CalzAsync(ct));
            }

            calzTasks.Add(progress.ReportProgressAsync(8));
            await Task.WhenAll(calzTasks);
        }
    }
}
