/*
 * Contract for waiting out an oven dwell while reporting progress.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalValLib;

public interface IDwellStrategy
{
    Task DwellAsync(int dwellMinutes, ProgressEvent p, IOven oven, CancellationToken ct);
}
