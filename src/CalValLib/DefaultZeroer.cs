/*
 * The zeroer a CalRange holds before any schedule sets its type; its virtual Do always throws
 * NotSupportedException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace CalValLib
{
    public class DefaultZeroer : IZeroable
    {
        public virtual Task Do(ICalibrator calibrator, List<IScanner> devices, CancellationToken ct) 
        {
            throw new NotSupportedException();
        }
    }
}
