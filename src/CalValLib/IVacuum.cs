/*
 * Vacuum contract with start/stop, a settable running flag and a read-only dwell in seconds.
 */
namespace CalValLib;

public interface IVacuum
{
    bool IsRunning { get; set; }
    int DwellSeconds { get; }

    void Start();
    void Stop();
}
