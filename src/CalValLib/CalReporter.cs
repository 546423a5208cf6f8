/*
 * Appends calibration lines to Cal_<serial>.dat under the report folder. The constructor
 * subscribes to the static Report.DumpLine event and Dispose unsubscribes. Each line reopens the
 * file in append mode, and I/O errors are logged and then dropped.
 */
using System;
using System.IO;

namespace CalValLib
{
    public class CalReporter : IDisposable, IReporter
    {
        private readonly string reportPath;

        public CalReporter(string path) {
            reportPath = path;
            Report.DumpLine += DumpLine;
        }

        public void DumpLine(string serialNo, string msg) {
            try
            {
                using (var writer = File.AppendText($"{reportPath}/Cal_{serialNo}.dat"))
                {
                    writer.WriteLine(msg);
                    writer.Flush();
                }
            }
            catch (Exception e)
            {
                Logger.LogLine(LogLevel.Error, GetType().Name, e.Message);
            }
        }

        public void Dispose()
        {
            Report.DumpLine -= DumpLine;
        }

        public void GenerateReport(string path)
        {
            // CPC Cal reports not implemented yet!
            throw new NotImplementedException();
        }
     }
}
