/*
 * Factory contract building an oven from a config, optionally with an injected TCP client and
 * delayer.
 */
namespace CalValLib;

public interface IOvenFactory
{
    IOven CreateOven(TestConfig config);
    IOven CreateOven(TestConfig test, ITcpClient client);
    IOven CreateOven(TestConfig test, ITcpClient client, IAsyncDelayer wait);
}
