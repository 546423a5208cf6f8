/*
 * Contract for an RTD scanner that returns averaged count arrays and can be enabled or disabled.
 */
namespace CalValLib;

public interface IRtd
{
    Task<double[]> GetAveragedRtdCountsAsync(CancellationToken ct);

    void Enable();
    void Disable();
}
