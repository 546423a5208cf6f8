// Stands in for the ElectronCgi.DotNet package (not served by the registry): builds a Connection
// that talks over standard input and output.
using Microsoft.Extensions.Logging;

namespace ElectronCgi.DotNet;

public class ConnectionBuilder
{
    private string? logFile;
    private LogLevel minimumLogLevel = LogLevel.None;

    public ConnectionBuilder WithLogging(string logFile, LogLevel minimumLogLevel)
    {
        this.logFile = logFile;
        this.minimumLogLevel = minimumLogLevel;
        return this;
    }

    public Connection Build()
    {
        return new Connection(logFile, minimumLogLevel);
    }
}
