using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ElectronCgi.DotNet;
using CalValLib;
using System.Threading;
using System.IO;
using System.Net.Http;
using PrireVik;

namespace PrireVik
{
    public class Program
    {


        public static async Task InitProcessingAsync(ICalValMarshaller marshaller, Directories dirs, CancellationToken token)
        {
            bool procResult = await Task.Run(() => PrepareViewData.InitData(marshaller, dirs, token));
            if (procResult == false)
            {
                marshaller.SignalStop($"failed initial processing of VMFs!");
            }
        }

        public static async Task LoadDataAsync(ICalValMarshaller marshaller, Directories dirs, CancellationToken token)
        {
            bool procResult = await PrepareViewData.LoadData(marshaller, dirs, token);
            if (procResult == false)
            {
                marshaller.SignalStop($"failed initial processing of VMFs!");
            }
        }

        static async Task Main(string[] args)
        {
            string root = Directory.GetCurrentDirectory();
            string appName = "easycal.exe";
            if(OperatingSystem.IsLinux())
            {
                appName = "CalValEasyCalBox";
            }
            CancellationTokenSource cancelationTokenSource = new CancellationTokenSource();
            UiEvents status;
            try
            {
                var connection = new ConnectionBuilder()
                    .WithLogging()
                    .Build();
                var calMarshaller = new CalValMarshaller(connection);
                var calValMarshaller = new CalValLocalFileMarshaller(calMarshaller);
                var marshaller = calValMarshaller as ICalValMarshaller;
                if (marshaller == null)
                {
                    connection.Dispose();
                    marshaller.SignalStop($"connection failed!");
                    return;
                }
                var testCfg = new TestConfig();
                var dirs = new Directories(testCfg);
                marshaller.SignalLogMsg(new LogMsgStatus($"starting calval app at {root}"));
                await InitProcessingAsync(marshaller, dirs, cancelationTokenSource.Token);
                var calTasks = new CalControl(marshaller,dirs);
                marshaller.Config(testCfg);
                await marshaller.TriggerEventAsync(new PreparedEvent());
                await LoadDataAsync(marshaller, dirs, cancelationTokenSource.Token);
                PostProcess.responseHandler = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                await marshaller.TriggerEventAsync(new PreparedEvent());
                string? tasks = await marshaller.ResponseEventAsync(new CalTasksRequestEvent());
                if (tasks == null)
                {
                    connection.Dispose();
                    marshaller.SignalStop($"connection failed!");
                    return;
                }
                else
                {
                    while (true)
                    {
                        try
                        {
                            PostProcess.responseHandler.Task.Wait(cancelationTokenSource.Token);
                            status = calValMarshaller.ClientMarshaller.UserResponse;
                            if (status != null)
                            {
                                marshaller.SignalLogMsg(status as IStatus);
                                switch (status.EventOption)
                                {
                                    case UiEventType.DataExtractReady:
                                        calValMarshaller.ClientMarshaller.StatusMsg = new ClientProcessStatus();
                                        marshaller.SignalLogMsg(new LogMsgStatus("received new UI message"));
                                        break;
                                    case UiEventType.EvaluateTest:
                                        calValMarshaller.ClientMarshaller.StatusMsg = new ClientProcessStatus();
                                        marshaller.SignalLogMsg(new LogMsgStatus("received new UI message"));
                                        break;
                                    case UiEventType.RunTestDone:
                                        calValMarshaller.ClientMarshaller.StatusMsg = new ClientProcessStatus();
                                        marshaller.SignalLogMsg(new LogMsgStatus("received new UI message"));
                                        break;
                                    case UiEventType.FinishProc:
                                        calValMarshaller.ClientMarshaller.StatusMsg = new ClientProcessStatus();
                                        marshaller.SignalLogMsg(new LogMsgStatus("received new UI message"));
                                        break;
                                    case UiEventType.PrepareDone:
                                        calValMarshaller.ClientMarshaller.StatusMsg = new ClientProcessStatus();
                                        marshaller.SignalLogMsg(new LogMsgStatus("received new UI message"));
                                        break;
                                    case UiEventType.DeployDataDone:
                                        calValMarshaller.ClientMarshaller.StatusMsg = new ClientProcessStatus();
                                        marshaller.SignalLogMsg(new LogMsgStatus("received new UI message"));
                                        break;
                                    case UiEventType.ManualIntervention:
                                        calValMarshaller.ClientMarshaller.StatusMsg = new ClientProcessStatus();
                                        marshaller.SignalLogMsg(new LogMsgStatus("received new UI message"));
                                        break;
                                    default:
                                        calValMarshaller.ClientMarshaller.StatusMsg = new ClientProcessStatus();
                                        break;
                                }
                                new Task(() =>
                                {
                                    calTasks.RunProcess(status.ToString()).GetAwaiter().GetResult();
                                }).Start();
                            }
                            PostProcess.responseHandler = null;
                            PostProcess.responseHandler = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                            await marshaller.TriggerEventAsync(new CompletedEvent());
                            string[] response = await PostProcess.WaitForTestResponseAsync(cancelationTokenSource.Token);
                            if (response != null)
                            {
                                if (response[0] == "Finish")
                                {
                                    marshaller.SignalLogMsg(new LogMsgStatus("received exit code"));
                                    break;
                                }
                            }
                            EasyCalProcess? curProcess = marshaller.LoadCurProcess();
                            if (curProcess != null)
                            {
                                if (curProcess.State == true)
                                {
                                    UiProcessEvent procEvent = UiEvents.GetEventOption(curProcess.StepName);
                                    marshaller.SignalLogMsg(new LogMsgStatus($"sending new process: {procEvent.EventOption}"));
                                    await marshaller.TriggerEventAsync(procEvent);
                                }
                                else
                                {
                                    marshaller.SignalLogMsg(new LogMsgStatus($"waiting for current process done to continue"));
                                }
                            }
                            else
                            {
                                marshaller.SignalLogMsg(new LogMsgStatus($"retrieving null current process!"));
                            }
                        }
                        catch (TaskCanceledException exp)
                        {
                            marshaller.SignalStop($"caltask cancelled! {exp.Message}");
                            break;
                        }
                        catch (Exception exp)
                        {
                            marshaller.SignalStop($"caltask exception! {exp.Message}");
                            break;
                        }
                    }
                    connection.Dispose();
                }
                return;

            }
            catch (Exception exp)
            {
                IOExcept.DebugMsg($"Quit app at: {exp.Message}");
            }
            return;
        }
    }
}
