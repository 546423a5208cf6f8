/*
 * Delay abstraction with and without a cancellation token, which oven constructors and factories
 * accept.
 */
namespace CalValLib;

public interface IAsyncDelayer
{
    Task Delay(TimeSpan timeSpan, CancellationToken ct);
    Task Delay(TimeSpan timeSpan); 
}
