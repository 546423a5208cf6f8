/*
 * Loads one port's calibration or validation pressure list into the calibrator range picked by the
 * port's RangeId, then adds it to the calibrator's totals. Both methods parse the port's Type text
 * into PressType ignoring case, so a name that is not a PressType member makes Enum.Parse throw. A
 * list that yields no points changes no counter and gets no NPR limit.
 */
namespace CalValLib;

public static class SchedulerExtensions
{
    public static void CalScheduleSet(this ICalibrator calibrator, PortConfig port)
    {
        // RangeId is one-based, so RangeId 1 selects range index 0.
        int portIndex = port.RangeId - 1;
        var cr = calibrator.RangeFromNdx(portIndex);
        var nPoints = cr.PressureScheduleSet(port.CalPressures,
                                             (PressType)Enum.Parse(typeof(PressType),
                                                                   port.Type, true));
        // Only a schedule with points adds them to NumSchedulePoints, counts as one more active
        // schedule and gets NPRMax applied.
        if (nPoints != 0)
        {
            calibrator.NumSchedulePoints += nPoints;
            calibrator.NumActiveSchedules++;
            cr.PressureScheduleNprSet(port.CalPressures, port.NPRMax);
        }
    }

    public static void ValScheduleSet(this ICalibrator calibrator, PortConfig port)
    {
        int portIndex = port.RangeId - 1;
        var cr = calibrator.RangeFromNdx(portIndex);
        var nPoints = cr.PressureScheduleSet(port.ValPressures,
                                             (PressType)Enum.Parse(typeof(PressType),
                                                                   port.Type, true));
        // Same rule as the calibration path, using the validation pressures.
        if (nPoints != 0)
        {
            calibrator.NumSchedulePoints += nPoints;
            calibrator.NumActiveSchedules++;
            cr.PressureScheduleNprSet(port.ValPressures, port.NPRMax);
        }
    }   
}
