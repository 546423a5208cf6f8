using System.Net.Http;

namespace CalValLib;

public class HttpFileServer : IFiles
{

    // Max time to wait in milliseconds for download to start.
    private const int DEFAULT_TIMEOUT_MS = 1000;
    private readonly HttpClient _http;
    private string name;
    private string requestUri;

    public HttpFileServer(string ipAddress, string name)
    {
        _http = new HttpClient();

        // target ip address and port to GET
        requestUri = "http://" + ipAddress + "/";

        // just used for logging for now
        this.name = name;
    }

    // Used in mock testing
    public HttpFileServer(string ipAddress, string name, HttpClient client)
    {
        _http = client;

        // target ip address and port to GET
        requestUri = "http://" + ipAddress + "/";

        // just used for logging for now
        this.name = name;
    }

    // Sends HTTP GET request to pull a file
    // stream onto local file.
    public async Task DownloadAsync(string destination, string filename)
    {
        try
        {
            // The 1000 ms token is passed only to GetStreamAsync. The copy below gets no token, so
            // a slow transfer is not cut off once the stream is open.
            using var cts = new CancellationTokenSource(DEFAULT_TIMEOUT_MS);

            // wait until we have the response back to make sure we have a valid stream.
            using (Stream s = await _http.GetStreamAsync(requestUri + filename, cts.Token))
            {
                // CreateNew throws if the file already exists, so downloading the same name twice
                // into one destination fails instead of overwriting.
                using (var f = new FileStream(destination + "/" + filename, FileMode.CreateNew))
                {
                    await s.CopyToAsync(f);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Any cancellation here, including the 1000 ms timeout, reaches the caller as a
            // TimeoutException.
            Logger.LogLine(LogLevel.Warning, name, "Download of " + requestUri + filename + " timed out");
            throw new TimeoutException();
        }
        catch (Exception e)
        {
            // Other failures are logged under the server name and rethrown unchanged.
            Logger.LogLine(LogLevel.Error, name, e.Message);
            throw;
        }
    }
}
