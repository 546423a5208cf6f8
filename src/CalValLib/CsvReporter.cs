/*
 * Writes validation results as CSV lines appended to Val_<serial>.csv under the report folder. The
 * constructor subscribes DumpLine to the static Report.DumpLine event, so any line raised there is
 * also appended here until Dispose unsubscribes. Both GenerateReport overloads write the same
 * layout: a title, the serial number, and the current date and time. Next come an Npr row and a
 * Tolerance row with one column per range, then two header rows, then one line per point taken
 * from its ToString.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace CalValLib
{
    public class CsvReporter : IDisposable, IReporter
    {
        private readonly string reportPath;

        public CsvReporter(string path) {
            reportPath = path;
            Report.DumpLine += DumpLine;
        }

        public void DumpLine(string serialNo, string msg) {
            try
            {
                // Each line reopens the file in append mode, so repeated reports for the same
                // serial pile up in one file. I/O errors are logged and swallowed, and that line
                // is lost.
                using (var writer = File.AppendText($"{reportPath}/Val_{serialNo}.csv"))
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

        /// <summary>
        /// Reads a ValidationData back from an XML file with XmlSerializer, then writes it the same
        /// way as the ref overload. A missing file throws from FileStream before anything is
        /// written.
        /// </summary>
        public void GenerateReport(string xmlpath)
        {
            ValidationData data;
            var deserializer = new XmlSerializer(typeof(ValidationData));
            using (var stream = new FileStream(xmlpath, FileMode.Open))
            {
                data = (ValidationData)deserializer.Deserialize(stream);
            }

            string NprRows = "Npr";
            string ErrorRows = "Tolerance";

            string serNo = $"{data.SerialNo}";

            DumpLine(serNo, "Validation Report");
            DumpLine(serNo, $"S/N,{serNo}");
            DumpLine(serNo, $"Date,{DateTime.Now.ToShortDateString()}");
            DumpLine(serNo, $"Time,{DateTime.Now.ToShortTimeString()}");

            foreach (var range in data.Ranges) // iterate EUTs
            {
                // Add left column headers
                NprRows += ($",{range.Npr}");
                // Two ranges with Npr 15 and 100 give the row Npr,15,100.
                ErrorRows += ($",{range.Tolerance}");
            }
            DumpLine(serNo, NprRows);
            DumpLine(serNo, ErrorRows);
            DumpLine(serNo, $",Temp,Target,Source,DSA,,Percent");
            DumpLine(serNo, $"Chan,Deg C,Pressure,Pressure,Pressure,Delta,Error");

            foreach (var range in data.Ranges) // iterate EUTs
            {
                foreach (var point in range.Points) // iterate DataPoints
                {
                    DumpLine(serNo, point.ToString());
                }
            }
        }

        public void GenerateReport(ref ValidationData data)
        {
            string NprRows = "Npr";
            string ErrorRows = "Tolerance";

            string serNo = $"{data.SerialNo}";

            DumpLine(serNo, "Validation Report");
            DumpLine(serNo, $"S/N,{serNo}");
            DumpLine(serNo, $"Date,{DateTime.Now.ToShortDateString()}");
            DumpLine(serNo, $"Time,{DateTime.Now.ToShortTimeString()}");

            foreach (var range in data.Ranges) // iterate EUTs
            {
                // Add left column headers
                NprRows += ($",{range.Npr}");
                ErrorRows += ($",{range.Tolerance}");
            }
            DumpLine(serNo, NprRows);
            DumpLine(serNo, ErrorRows);
            DumpLine(serNo, $",Temp,Target,Source,DSA,,Percent");
            DumpLine(serNo, $"Chan,Deg C,Pressure,Pressure,Pressure,Delta,Error");

            foreach (var range in data.Ranges) // iterate EUTs
            {
                foreach (var point in range.Points) // iterate DataPoints
                {
                    DumpLine(serNo, point.ToString());
                }
            }
        }
    }
}
