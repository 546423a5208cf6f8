using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElectronCgi.DotNet;
using CalValLib;
using System.Linq;
using System.Runtime;
using static System.Net.Mime.MediaTypeNames;
using static CalValLib.Constants;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Pipes;

namespace PrireVik
{
	public class Program
	{
        static void Main(string[] args)
		{
			TestConfig testCfg = TestConfig.empty;
			
			Connection connection = new ConnectionBuilder()
				.WithLogging(logPath : @"C:\debug\calval_status.log", minimumLogLevel : LogLevel.Trace)
				.WithTimeout(TimeSpan.FromDays(1))
				.Build();

			CalControl caltasks = null!;

			// fail fast if either a test is already running or collection is underway
			if (CalReporter.instance.isRunning() || CallibStatus.status.mode == CallibMode.PROCESSING)
			{
				var statusMsg = (CalReporter.instance.isRunning() ? "test is already running" : "collection has already started");
				CalReporter.instance.LogLine($"Cal process could not start: {statusMsg}");
				connection.Send("cal-process-finished", $"Collection routine could not be initialized because {statusMsg}. Wait until a test is finished and try again.");
	            return;			
            }

			Directories dirs = new Directories("NONE");

			if (CalReporter.instance.IsSilent())
            {
                CalReporter.instance.SilentLogLine("Please find the logfile in the status tab.");
            }

			string root = Path.Combine(OSDepHandler.GetWorkingDirectory(), "calval");
			string appName = "CALVAL";

			HttpRequest launcherReq = new HttpRequest(connection);
			var iconArg = OSDepHandler.GetOS() switch {
				OS.WIN32 => $"C:/Users/{OSDepHandler.GetUserName()}/AppData/app/icons/win/icon.ico",
				OS.MAC =>  $"/Users/{OSDepHandler.GetUserName()}/Applications/GR GUI.app/icons/mac/icon.icns",
				_ => string.Empty
			}; // for some reason, sending '/' over stdio switches all arguments to '\'. 

			var superJsonString = 
				@"{""method"": ""Notification"", ""params"": { ""options"": { ""title"": ""Calibration/validation active"", ""body"": """ + $"Collection up to {testCfg.post_stoptime}" + @""", ""icon"": " + $"\"{iconArg}\"" + @", ""timeoutType"": ""default""} }}";

			_ = launcherReq.SendData(superJsonString, (result) => {
				return result;
			});

			string[]? ResponseHandler(string[] msg)
			{
				PostProcess.SetResponseHandler(msg);
				return msg;
			}

			connection.On<string[], string[]?>("send-test-message", ResponseHandler);

			// really only async is needed so that a test exeuction isn't blocked if we run a heavy setup or collection routine at startup
			async Task InitializeServerAsync()
			{
				CallibStatus.status.Set(CallibMode.PROCESSING, CallibState.RUNNING, "Starting up web server...");
				CalReporter.instance.WriteStatus();

				dirs = AutoCalValInit.PrepareCodeFile();

				caltasks = new CalControl(dirs);
				
				// preload steps and install dependencies
				await caltasks.installDeps();
				
				await connection.StopAsync();

				// restart the connection
				connection = new ConnectionBuilder()
					.WithLogging(logPath : @"C:\debug\calval_status.log", minimumLogLevel : LogLevel.Trace)
					.WithTimeout(TimeSpan.FromMinutes(5)) // this timeout here changes how long it takes to send a reset signal when the Application is closed.
					.Build();

				launcherReq = new HttpRequest(connection);

				// on normal Electron start-up or analysis, wait for a signal to initialize a test
                connection.On<string, string>("init-cal-process", (notUsed) =>
                {
                    CalReporter.instance.SilentLogLine("Ready.");
                    CalReporter.instance.WriteStatus("Active", "You can go to the visualization tab and start a new CalVal test.");
					return "done";
                });

	            connection.OnAsync<string, string>("start-cal-post", async notUsedEncryptionKey =>
	            {
		             await StartCollectionOrAnalysis(notUsedEncryptionKey);
		             return "done";
	            });
	            
	            connection.OnAsync<string, string>("analyze-only", async (tasksUnCleaned) =>
	            {
		             await InitializeAnalysisProcess(
						 System.Text.RegularExpressions.Regex.Replace(tasksUnCleaned, @"^""|""$", string.Empty, RegexOptions.None)
						 );
		             return "done";
	            });

				connection.OnAsync<string, string>("close-all-shutter-connections", async (codefile_whatever) => {
					await CalReporter.instance.ShutterCall((MemoryStream _data, int _size) => {
						System.Console.WriteLine("Request sent!");
					}, ShutterTaskType.CLOSECONTROLLERS);
					await connection.StopAsync();

					return "0:)";
				});

				CallibStatus.status.Set(CallibMode.PROCESSING, CallibState.COMPLETE, "Web server ready! Waiting for requests...");
				CalReporter.instance.WriteStatus();
			}

			async Task StartCollectionOrAnalysis(string notUsedEncryptionKey)
			{
				var mode = TestConfig.Opts.mode;
				Files.analysisOnly = !mode.HasFlag(CalValMode.COLLECT);
				var asb = new string?[TestStepIndices.Max<uint>()];
				
				switch (mode) {
					case (CalValMode.COLLECT | CalValMode.VALIDATE):
						asb[0] = "collect_Cal1";

						asb[1] = "collect_Cal2";
						
						asb[2] = "validate";
						break;

					case CalValMode.COLLECT1:
						asb[0] = "collect_Cal1";
						break;

					case CalValMode.COLLECT2:
						asb[1] = "collect_Cal2";
						break;

					case CalValMode.VALIDATE:
						asb[2] = "validate";
						break;

					case CalValMode.EXIT:
					default:
						asb = [];
						break;
				}

				string[] tasksRaw = asb;
				string[] tasks = tasksRaw.Where(t => t != null).ToArray();

				CalReporter.instance.WriteStatusTemp($"Running steps: {String.Join(", ", tasks)}", "Active");
				await CalVal.Cycle(tasks, caltasks);
			}
            connection.On<string, string>("open-file-explorer", value => {
                ProcessStartInfo processInfo = new ProcessStartInfo() {
#if LINUX
                    FileName = "dolphin",
                    Arguments = TestConfig.Opts.codeFilePath,
#else
                    FileName = TestConfig.Opts.codeFilePath,
#endif
                    UseShellExecute = true
                };
                Process.Start(processInfo);
                return "";
            });

            // ===============================
            // LOG NOTIFICATIONS AND STATUS HANDLERS
            // ===============================
	        CancellationTokenSource cancelationTokenSource = new();

	        async Task InitializeAnalysisProcess(string pathToCfg)
	        {
		         CalReporter.instance.SilentLogLine("Initializing analysis process");
		         var cfg = TestConfig.ReadTargetDir(pathToCfg);
		         
		         var tasks = TestStepNames;
		         var existMax = cfg.last_cal1.GetValueOrDefault(1) < 2 ? 0 : 1; // Check for cal1 first, then check for cal2.
		         var existMin = cfg.first_cal2.GetValueOrDefault(0);
		         tasks = [
				     ..tasks.Take(existMax + 1),
				     ..tasks.Take(existMax + existMin),
				     tasks[^1],
				 ];
		         
		         CalReporter.instance.WriteStatus(null, CallibState.RUNNING,
			         $"Analysis started using the following files: {String.Join(", ", tasks)}");
		         CalReporter.instance.Mode = "Analysis";
		         CalReporter.instance.runID = "Analysis"; // This signals Error Text to show debug button
		         await CalVal.Cycle(tasks, caltasks);
	        }
	        
	        connection.On<string>("start-cal-process", async (analysisOnlyData) =>
	        {
		        CalReporter.instance.LogLine($"Received start message: analysis={analysisOnlyData}");
		        if (analysisOnlyData == "0")
		        {
			        await StartCollectionOrAnalysis(notUsedEncryptionKey: "0");
			        return;
		        }

				string pathToCfg = Path.GetDirectoryName(analysisOnlyData);
		        var workDir = pathToCfg.Replace("analysis/logs", "work");
				// Move all gathered files from our working files to our analysis space if we're analyzing off of a past run! This is so that they don't get removed.
		        if (!Directory.Exists(pathToCfg)) // Necessary to not break future analysis!
		        {
			        await CalVal.RunAnalysisFilesJob(workDir);
		        }
                if (TestConfig.Opts.mode.HasFlag(CalValMode.VALIDATE))
                {
                    caltasks.ValidateData();
                    CalReporter.instance.WriteStatus(null, CallibState.COMPLETE, $"Post processing complete. The program will now return to its ready state.");
                }
                else
                {
			        await InitializeAnalysisProcess(pathToCfg);
                }

		      return;
	        });
	        
			// final step to trigger data display                
			connection.On<string, string>("cal-checking-displaypage", (plotData) =>
			{

			CalReporter.instance.staleProcInfo.proc = "cal-checking-displaypage";
			CalReporter.instance.WriteStatus(state: CallibState.SHUTDOWN,message: $"Recovered from a stale or escaped test for procedure {plotData}, being re-sent once.");
			_ = CalReporter.instance.ReportData((ms, _) =>
			{
				var json = Encoding.UTF8.GetString(ms.ToArray());
				json = json.Replace("0000-00-00 00:00:00","").Replace("false","\"False\"").Replace("true", "\"True\"");

				CalReporter.instance.GenericRequest("cal-checking-plot", json, (result) =>
				{
					return;
				});
			});
			return "0:)";});

			launcherReq.Request("start-electron-plot", (data) => {
				var parsed = System.Text.RegularExpressions.Regex.Replace((string)data, @"\^", "-");
				// different os's need different escaping
            #if WIN32
				parsed = System.Text.RegularExpressions.Regex.Replace(parsed, @":yr:", "\\\\");
            #else
				parsed = System.Text.RegularExpressions.Regex.Replace(parsed, @":yr:", "/"); // windows has it differently
            #endif
				return parsed;
				});

            // ===============================
            // CONDITIONAL CLEANUP
            // ===============================
            connection.On<string, string>("reset-cal-process",(value) => {
				cancelationTokenSource.Cancel();
				CalReporter.instance.LogLine("ELECTRON SHUTTING DOWN! Restarting...");
				OSDepHandler.ResetSelf();
				return "";
			});

			// ===============================
			// Execution & App Starter
			// ===============================
        #if WIN32
			MicroControllers.Cmd($@"{Path.GetDirectoryName(Environment.ProcessPath)}/Launcher/gre-easy-cal.exe", out var _);
        #endif
			InitializeServerAsync().Wait();
		}
    }
}
