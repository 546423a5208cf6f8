/*
 * Contract for a pressure calibrator. Ranges are picked by index or by stepping with FirstRange
 * and NextRange, and a schedule is set per range. Async moves to a pressure or to zero take a
 * timeout and a cancellation token, alongside venting, autozero, averaged readings, stability
 * waits, enable/disable and connection details.
 */
using System.Threading.Tasks;

namespace CalValLib;

public interface ICalibrator
{
    string Name { get; set; }

    CalRange ActiveRange { get; } 
    CalRange RangeFromNdx(int ndx);

    int ActiveRangeId { get; }

    bool IsStable { get; }

    Task WaitForStable(int timeout, ProgressEvent p, CancellationToken ct);

    void ScheduleSet(int range, PressPointsConfig config);

    Task GotoPressureAsync(double thisPressure, int timeout, CancellationToken ct);
    Task GotoZeroAsync(int timeout, CancellationToken ct);
    Task Vent(CancellationToken ct);
    Task AutozeroAsync(int timeout, CancellationToken ct);
    Task<double> GetAveragedPressureAsync(int numaverages, CancellationToken ct);

    void FirstRange();
    void NextRange();

    Task Enable(CancellationToken ct);
    Task Disable(CancellationToken ct);

    void Check();

    string IpAddress { get; }
    string TcpPort { get; }

    int NumSchedulePoints { get; set; }

    /// <summary>
    /// ValidationMarshaller multiplies this count into its remaining-time estimate, so it must be
    /// set before that estimate is taken.
    /// </summary>
    int NumActiveSchedules { get; set; }

    double BarometricPressure { get; set; }
}
