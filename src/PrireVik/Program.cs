/*
 * Runs a message-driven backend: Main registers handlers on an ElectronCgi connection and then
 * listens, and the handlers share captured state (test config, output root, app name, cancellation
 * source). A load message must come before start. Start builds a timestamped output folder,
 * snapshots each scanner's files, runs calibration and then validation through marshallers, and
 * may wait for the UI to name devices whose coefficients to restore. It then pushes the saved
 * settings back to each validated scanner. Stop cancels the current run, while restoreFiles and
 * manualTestResponse complete waits held in other classes.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalValLib;
using ElectronCgi.DotNet;

namespace PrireVik;

/// <summary>
/// Status payload that serializes as {"testStatus":"finished"} through the JsonPropertyName
/// attribute; ToString gives that JSON and ToLogString a fixed text. Sent once both phases have
/// run, just before waiting for restore choices.
/// </summary>
public class FinishedStatusEvent : IStatus
{
    public FinishedStatusEvent()
    {
        TestStatus = "finished";
    }

    [JsonPropertyName("testStatus")]
    public string TestStatus { get; set; }

    public override string ToString()
    {
        return JsonSerializer.Serialize(this);
    }

    public string ToLogString()
    {
        return "Test Status: Finished";
    }
}

public class Program
{
    private static void Main(string[] args)
    {
        // Reassigned by every start message and read only inside that handler.
        CalControl caltasks;
        // Stays null until a load succeeds; start refuses to run while it is null.
        TestConfig testCfg = null;
        // Null until the first start, so a stop before then does nothing.
        CancellationTokenSource cancelationTokenSource = null;
        // Fallback output root, kept if the Desktop lookup throws; a basepath message can replace
        // it later.
        var root = ".";
        var appName = "CalExpress";

        try
        {
            root = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            Console.Error.WriteLine("default output path: " + root);
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }

        ICalValMarshaller calMarshaller = null;
        ICalValMarshaller valMarshaller = null;

        UiEvents status = null;

        IMarshallerFactory marshallerFactory = new MarshallerFactory();

        // Create the connection
        var connection = new ConnectionBuilder()
            .WithLogging("electron-cgi.log", Microsoft.Extensions.Logging.LogLevel.Debug)
            .Build();

        var uiLogger = new UiLogger(connection);

        // If deserialization throws, the assignment never happens, so any previously loaded config
        // stays in use; the UI is told through errorEvent and the exception is rethrown out of the
        // handler.
        connection.On<string>("load", serialized =>
        {
            // create a test config based on the current page
            try
            {
                testCfg = JsonSerializer.Deserialize<TestConfig>(serialized);
            }
            catch (Exception e)
            {
                Logger.LogLine(LogLevel.Error, nameof(Main), $"Error parsing config file: {e}");
                connection.Send("errorEvent", "Existing configuration contains unresolvable errors. Please create a new configuration.");
                throw;
            }

            Logger.LogLine(LogLevel.Info, nameof(Main), "\n" + testCfg.List());
        });

        connection.OnAsync<string>("start", async tasks =>
        {
            // A start before any successful load only writes to stderr and returns.
            if (testCfg == null)
            {
                await Console.Error.WriteLineAsync("ERROR: test config is null!");
                return;
            }

            // deserialize UI tasks.
            try
            {
                caltasks = JsonSerializer.Deserialize<CalControl>(tasks);
            }
            catch (Exception e)
            {
                await Console.Error.WriteLineAsync(e.Message);
                await Console.Error.WriteLineAsync(e.StackTrace);
                return;
            }

            // Make a time stamped path for output
            try
            {
                // The folder name is a two-digit year, month and day, then 24-hour time to the
                // second, joined by underscores under root; Log and AsReceived are created inside
                // it.
                var datestamp = DateTime.Now.ToString("yy_MM_dd");
                var timestamp = DateTime.Now.ToString("HH_mm_ss");
                var basepath = root + "/" + datestamp + "_" + timestamp;
                Directory.CreateDirectory(basepath);
                var logpath = basepath + "/Log";
                var asReceivedPath = basepath + "/AsReceived";
                Directory.CreateDirectory(logpath);
                Directory.CreateDirectory(asReceivedPath);

                // Every later step takes its paths from caltasks.Directories, not from these
                // locals.
                caltasks.Directories.Basepath = basepath;
                caltasks.Directories.Logpath = logpath;
                caltasks.Directories.AsReceivedPath = asReceivedPath;
            }
            catch (Exception e)
            {
                await Console.Error.WriteLineAsync(e.Message);
                await Console.Error.WriteLineAsync(e.StackTrace);
                return;
            }

            // start a file logger
            var logger = new FileLogger(caltasks.Directories.Logpath + "/" + appName + ".log",
                (LogLevel)Enum.Parse(typeof(LogLevel), testCfg.LogLevel));

            // The finally closes the file logger however the run ends, including when a phase or
            // restore throws.
            try
            {
                //report the app version
                var assembly = Assembly.GetExecutingAssembly();

                // Without this attribute neither the version line nor the trace-enabled line is
                // written.
                var attribute = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();

                if (attribute != null)
                {
                    var version = attribute.InformationalVersion;
                    Logger.LogLine(LogLevel.Info, nameof(Main), "Starting CalExpress Version " + version);
                    Logger.LogLine(LogLevel.Trace, nameof(Main), "Verbose logging enabled");
                }

                // Only the CalValLib reference is reported.
                foreach (var name in assembly.GetReferencedAssemblies())
                    if (name.Name != null && name.Name.Equals("CalValLib"))
                        Logger.LogLine(LogLevel.Info, nameof(Main), $"{name.Name} Version={name.Version}");

                // A failed snapshot only warns and the run continues; the later restores then log
                // errors for scanners whose files are missing.
                try
                {
                    GetOriginalSettings(caltasks.Directories.AsReceivedPath, testCfg.Scanners);
                }
                catch (Exception e)
                {
                    Logger.LogLine(LogLevel.Warning, nameof(Main), "Could not get original settings: " + e.Message);
                }

                // A new source for each start, so stop cancels the most recent run.
                cancelationTokenSource = new CancellationTokenSource();

                status ??= new UiEvents(connection);

                // Manual mode empties the calibrator list, sets each port range to RangeId 1 and
                // CalibratorId "unknown", and saves the config with a "_manual" suffix. These
                // changes stay in the shared testCfg, so later starts see them as well.
                if (caltasks.Manual)
                {
                    Logger.LogLine(LogLevel.Trace, nameof(Main), "Modifying running config for manual test...");
                    Logger.LogLine(LogLevel.Trace, nameof(Main), "Clearing calibrator list...");

                    testCfg.Calibrators.Clear();

                    Logger.LogLine(LogLevel.Trace, nameof(Main),
                        "Stripping out calibrator refences and neutering range id in port configs...");

                    foreach (var scannerConfig in testCfg.Scanners)
                    foreach (var portConfig in scannerConfig.PortRanges)
                    {
                        portConfig.RangeId = 1;
                        portConfig.CalibratorId = "unknown";
                    }

                    testCfg.Save(caltasks.Directories.Logpath, "_manual");
                }
                else
                {
                    testCfg.Save(caltasks.Directories.Logpath);
                }

                Logger.LogLine(LogLevel.Info, nameof(Main), "\n" + testCfg.List());

                // A marshaller exists only for a requested phase; otherwise it stays null and its
                // phase and the later restore are skipped.
                calMarshaller = caltasks.DoCalibrate
                    ? marshallerFactory.CreateCalibrationMarshaller(testCfg, caltasks.MultiTemp, caltasks.Manual)
                    : null;
                valMarshaller = caltasks.DoValidate
                    ? marshallerFactory.CreateValidationMarshaller(testCfg, caltasks.MultiTemp, true, caltasks.Manual)
                    : null;

                // An exception in either phase, cancellation included, is logged at Info and ends
                // only that phase; the run carries on.
                if (caltasks.DoCalibrate && calMarshaller != null)
                {
                    status ??= new UiEvents(connection);

                    try
                    {
                        calMarshaller.InitializeDevices();
                        await CalProcess(calMarshaller, caltasks.Directories, cancelationTokenSource.Token);
                    }
                    catch (Exception e)
                    {
                        Logger.LogLine(LogLevel.Info, nameof(Main), "CalProcess exited early: " + e.Message);
                    }
                }

                if (caltasks.DoValidate && valMarshaller != null)
                {
                    status ??= new UiEvents(connection);
                    try
                    {
                        valMarshaller.InitializeDevices();
                        await ValProcess(valMarshaller, caltasks.Directories, cancelationTokenSource.Token);
                    }
                    catch (Exception e)
                    {
                        Logger.LogLine(LogLevel.Info, nameof(Main), "ValProcess exited early: " + e.Message);
                    }
                }

                //only when doing a full cal & validate might the user be prompted to re-test a device
                if (caltasks.DoCalibrate && caltasks.DoValidate)
                {
                    status ??= new UiEvents(connection);
                    // Tells the UI the test finished, then waits for restoreFiles. If stop cancels
                    // the token first, the empty result means no coefficients are restored.
                    Status.Update(nameof(Main), new FinishedStatusEvent());
                    var restore = await PostProcess.WaitForTestResponseAsync(cancelationTokenSource.Token);

                    if (valMarshaller != null)
                        foreach (var sensor in valMarshaller.Devices)
                        {
                            // Each device is cast to PressureScanner, and the UI's entries must
                            // match model and serial joined by an underscore exactly; for example,
                            // model "X" with serial 12 matches only "X_12".
                            var scanner = (PressureScanner)sensor;
                            var model = scanner.Model;
                            var serial = scanner.SerialNo;
                            var id = model + "_" + serial;

                            if (restore.Contains(id))
                                RestoreOriginalCoefficients(caltasks.Directories.AsReceivedPath, scanner);
                        }
                
                }

                // Runs whether or not the combined branch ran, and touches only validation
                // devices; with no validation marshaller it does nothing.
                RestoreOriginalSettings(caltasks.Directories.AsReceivedPath, valMarshaller);

                Logger.LogLine(LogLevel.Info, nameof(Main), "Calibration complete");
            }
            finally
            {
                logger.close();
            }
        });

        // Builds a scanner config by querying the given IP and returns its List text to the
        // caller.
        connection.On<string, string>("easyConfig", ip =>
        {
            var scanner = new AutomagicScannerConfig(ip);

            scanner.AutofillConfig();

            return scanner.List();
        });

        // Cancels the token passed to data collection and to the restore wait.
        connection.On("stop", () =>
        {
            Logger.LogLine(LogLevel.Info, nameof(Main), "User terminated calibration");
            if (cancelationTokenSource != null) cancelationTokenSource.Cancel();
        });

        // Affects only later starts, because root is read when the output folder is built.
        connection.On<string>("basepath", path =>
        {
            Logger.LogLine(LogLevel.Info, nameof(Main), "root calibration output path: " + path);
            root = path;
        });

        // Used as the file name of the next run's log.
        connection.On<string>("appName", name =>
        {
            appName = name;
        });

        connection.On<string>("manualTestResponse", response =>
        {
            Manual.SetResponseHandler(response);
        });

        connection.On<string[]>("restoreFiles", restore =>
        {
            PostProcess.SetResponseHandler(restore);
        });

        connection.Listen();
    }

    /// <summary>
    /// Collects and processes calibration data, then downloads each device's Cal file into Basepath
    /// at the same time. Fc files are also downloaded only when the marshaller's runtime type is
    /// exactly FieldCalibrationMarshaller; subclasses do not count. The CalReporter is disposed
    /// after all downloads finish.
    /// </summary>
    private static async Task CalProcess(ICalValMarshaller marshaller, Directories dirs, CancellationToken token)
    {
        Status.Update(marshaller, new ProcessEvent("Calibration"));

        using (new CalReporter(dirs.Logpath))
        {
            Logger.LogLine(LogLevel.Info, nameof(Main), "Starting Calibration");

            await marshaller.CollectDataAsync(token);

            await marshaller.ProcessDataAsync();

            var calDownloads = new List<Task>();
            foreach (var scanner in marshaller.Devices)
                calDownloads.Add(scanner.DownloadFile(dirs.Basepath, $"Cal_{scanner.SerialNo}.cfg"));
            // Blocks until every download completes; a failed download throws here and ends the
            // calibration phase in the start handler.
            Task.WaitAll(calDownloads.ToArray());

            if (marshaller.GetType() == typeof(FieldCalibrationMarshaller))
            {
                var fcDownloads = new List<Task>();
                foreach (var scanner in marshaller.Devices)
                    fcDownloads.Add(scanner.DownloadFile(dirs.Basepath, $"Fc_{scanner.SerialNo}.cfg"));
                Task.WaitAll(fcDownloads.ToArray());
            }
        }
    }

    /// <summary>
    /// Collects validation data; ProcessData must write Val_&lt;serial&gt;.xml into Logpath,
    /// because each file is read back here. Every device adds one module to a single summary, which
    /// is reported once after the loop.
    /// </summary>
    private static async Task ValProcess(ICalValMarshaller marshaller, Directories dirs, CancellationToken token)
    {
        Status.Update(marshaller, new ProcessEvent("Validation"));

        Logger.LogLine(LogLevel.Info, nameof(Main), "Starting Validation");

        await marshaller.CollectDataAsync(token);

        marshaller.ProcessData(dirs.Logpath);

        var reader = new ValidationDataReader();

        var summary = new ValidationGroupSummary();

        foreach (var sensor in marshaller.Devices)
        {
            var data = reader.Deserialize($"{dirs.Logpath}/Val_{sensor.SerialNo}.xml");

            summary.Modules.Add(new ValidationSummary(data));

            // A separate reporter is created for each device and disposed at the end of that
            // iteration.
            using var reporter = new CsvReporter(dirs.Basepath);

            reporter.GenerateReport(ref data);
        }

        Summary.Report(summary);
    }

    /// <summary>
    /// For each configured scanner, creates AsReceived/&lt;serial&gt; and starts four downloads at
    /// once, all sharing one HttpClient. WaitAll must finish before return, because the using
    /// declaration disposes the client then.
    /// </summary>
    private static void GetOriginalSettings(string asReceivedPath, List<ScannerConfig> targets)
    {
        using var client = new HttpClient();

        Logger.LogLine(LogLevel.Info, nameof(Main), "Getting Original Settings");

        var actions = new List<Task>();

        foreach (var t in targets)
        {
            var targetPath = asReceivedPath + "/" + $"{t.SerialNumber}";
            Directory.CreateDirectory(targetPath);
            IFiles scanner = new HttpFileServer(t.Connection.IpAddress, t.Model, client);

            actions.Add(scanner.DownloadAsync(targetPath, "Dsa.cfg"));
            actions.Add(scanner.DownloadAsync(targetPath, $"Cal_{t.SerialNumber}.cfg"));
            actions.Add(scanner.DownloadAsync(targetPath, $"Fc_{t.SerialNumber}.cfg"));
            actions.Add(scanner.DownloadAsync(targetPath, "Profile.cfg"));
        }

        Task.WaitAll(actions.ToArray());
    }

    /// <summary>
    /// For each validation device: connect, send Dsa.cfg line by line, then Profile.cfg, then
    /// disconnect. A failure on one scanner is logged, the connection is closed if still open, and
    /// the loop moves to the next scanner.
    /// </summary>
    private static void RestoreOriginalSettings(string asReceivedPath, ICalValMarshaller marshaller)
    {
        if (marshaller != null)
        {
            Logger.LogLine(LogLevel.Info, nameof(Main), "Restoring Original Settings");
            // loop sensors
            foreach (var sensor in marshaller.Devices)
            {
                var scanner = (PressureScanner)sensor;
                try
                {
                    var prompt = "";

                    scanner.Connect();

                    var sensorPath = asReceivedPath + "/" + scanner.SerialNo;

                    string? line;

                    // send every line, holding back the PROMPT line
                    var sr1 = new StreamReader(sensorPath + "/Dsa.cfg");
                    using (sr1)
                    {
                        // If several lines contain PROMPT, only the last one read is kept and
                        // sent.
                        while ((line = sr1.ReadLine()) != null)
                            if (line.Contains("PROMPT"))
                                prompt = line;
                            else
                                scanner.Send(line);

                        //we always want to set PROMPT last as its only available in 9.2.4+ firmware.
                        if (prompt != "") scanner.Send(prompt);
                    }

                    var sr2 = new StreamReader(sensorPath + "/Profile.cfg");
                    using (sr2)
                    {
                        while ((line = sr2.ReadLine()) != null) scanner.Send(line);
                    }

                    scanner.Disconnect();
                }
                catch (Exception e)
                {
                    Logger.LogLine(LogLevel.Error, nameof(Main), e.Message);
                    Logger.LogLine(LogLevel.Trace, nameof(Main), e.ToString());
                    if (scanner.Connected) scanner.Disconnect();
                }
            }
        }
    }

    /// <summary>
    /// Sends the saved Cal file, then SAVE CAL, then either the saved Fc file or RESET FC, then
    /// SAVE FC, with 500 ms blocking pauses around each save. If the Cal file is missing, the
    /// method jumps to the catch and the FC steps are skipped.
    /// </summary>
    private static void RestoreOriginalCoefficients(string asReceivedPath, PressureScanner device)
    {
        Logger.LogLine(LogLevel.Info, nameof(Main), $"In Restore original coefficients for {device.Model}_{device.SerialNo}");
        try
        {
            var sensorPath = asReceivedPath + "/" + device.SerialNo;

            device.Connect();
            string line;

            var src = new StreamReader(sensorPath + $"/Cal_{device.SerialNo}.cfg");
            using (src)
            {
                while ((line = src.ReadLine()) != null)
                    device.Send(line);
            }

            Task.Delay(500).Wait();

            device.Send("SAVE CAL");
            Task.Delay(500).Wait();

            // With no saved Fc file for this serial, the FC table is reset instead of restored.
            if (File.Exists(sensorPath + $"/Fc_{device.SerialNo}.cfg"))
            {
                src = new StreamReader(sensorPath + $"/Fc_{device.SerialNo}.cfg");
                Logger.LogLine(LogLevel.Info, nameof(Main), $"Restoring Fc_{device.SerialNo}.cfg");
                using (src)
                {
                    while ((line = src.ReadLine()) != null)
                        device.Send(line);
                }
            }
            else
            {
                Logger.LogLine(LogLevel.Info, nameof(Main), $"Fc_{device.SerialNo}.cfg not found. Resetting FC.");
                device.Send("RESET FC");
            }

            Task.Delay(500).Wait();
            device.Send("SAVE FC");
            Task.Delay(500).Wait();

            device.Disconnect();
        }
        catch (Exception e)
        {
            Logger.LogLine(LogLevel.Error, nameof(Main), e.Message);
            Logger.LogLine(LogLevel.Trace, nameof(Main), e.ToString());
            if (device.Connected) device.Disconnect();
        }
    }

    private void StreamToDevice(StreamReader sr, PressureScanner device)
    {
        device.Connect();

        string line;
        using (sr)
        {
            while ((line = sr.ReadLine()) != null)
                device.Send(line);
        }

        device.Disconnect();
    }
}
