/*
 * Contract for how a HybridCalibrator moves to a pressure or to zero, with the calibrator passed
 * in on each call.
 */
using System.Threading.Tasks;

namespace CalValLib;

public interface IPressModeState
{
    Task GotoPressureAsync(HybridCalibrator calibrator, double thisPressure, int timeout, CancellationToken ct);
    Task GotoZeroAsync(HybridCalibrator calibrator, int timeout, CancellationToken ct);
}
