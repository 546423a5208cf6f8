/*
 * Contract for an oven controller: a temperature schedule, start/stop, moving to a temperature
 * with a dwell, and averaged readings. It also covers enable/disable, checks and explicit
 * connect/disconnect of its TCP link.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalValLib;

public interface IOven
{
    string Name { get; set; }
    TemperatureSchedule Temperatures { get; }

    bool IsRunning { get; }

    void ScheduleSet(PointsConfig temps);

    void Start();
    void Stop();
    /// <summary>
    /// WatlowOven's implementation closes the connection before returning.
    /// </summary>
    Task GotoTempAsync(float temp, int dwellMinutes, CancellationToken ct);

    Task<double> GetAveragedTempAsync(int numaverages, CancellationToken ct);

    void Enable();
    void Disable();

    void Check();

    string IpAddress { get; }
    string TcpPort { get; }
    bool Connected { get; }

    void Connect();

    void Disconnect();

}
