/*
 * Prints a validation summary to the console. GenerateSummaryHeader writes the column titles.
 * GenerateSummary writes one coloured row per ValidationData, giving its worst point and its
 * failure count. Dispose does nothing.
 */
using System;

namespace CalValLib
{
    public class ConsoleReporter : IDisposable
    {

        // Generate a 10Wide by Datum wide table summarizing the total validation results so far.
        public void GenerateSummary(ref ValidationData data) 
        {
            bool pass = true;
            string passorfail = string.Empty;
            string Npr = string.Empty, ETol = string.Empty; 
            int fail = 0;
            ValidationPoint error = new ValidationPoint();

            Console.ForegroundColor = ConsoleColor.White;

            error.PercentFsError = 0;

            // Needs at least one range, because both branches read Ranges[0]. With several ranges
            // only the first and last are shown, so Npr 15 and 100 give 15/100.
            if (data.Ranges.Count > 1)
            {
                Npr = data.Ranges[0].Npr.ToString() + "/" + data.Ranges[data.Ranges.Count - 1].Npr.ToString();
                ETol = data.Ranges[0].Tolerance.ToString() + "/" + data.Ranges[data.Ranges.Count - 1].Tolerance.ToString();
            }
            else
            {
                Npr = data.Ranges[0].Npr.ToString();
                ETol = data.Ranges[0].Tolerance.ToString();
            }

            // Iterate Pressure Ranges
            foreach (var range in data.Ranges)
            {
                // Iterate Data Points
                foreach (var point in range.Points)
                {
                    // Keeps the point with the largest absolute percent-of-full-scale error. Ties
                    // keep the earlier point. If every error is 0, the default ValidationPoint is
                    // printed.
                    if (Math.Abs(point.PercentFsError) > Math.Abs(error.PercentFsError))
                    {
                        error = point;
                    }
                    if (point.InSpec == false)
                    {
                        fail += 1;
                        pass = false;
                    }
                }
            }

            // Counts every out-of-spec point across all ranges, so three failures print FAIL[3].
            passorfail = (pass == true) ? "PASS" : $"FAIL[{fail}]";

            Console.ForegroundColor = (pass == true) ? ConsoleColor.Green : ConsoleColor.Red;

            // Column widths line up with GenerateSummaryHeader. The row is green on pass and red
            // on any failure, and the colour goes back to white afterwards.
            Console.WriteLine(
                $"{data.Model,-7} " +
                $"{data.SerialNo,-5} " +
                $"{Npr,-9} " +
                $"{ETol,-10} " +
                $"{error.Channel,-2} " +
                $"{error.Temperature,-7:F2} " +
                $"{error.Target,-11:F4} " +
                $"{error.Delta,-10:F4} " +
                $"{error.PercentFsError,-11:F4} " +
                $"{passorfail:-12}"
                );
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.White;
        }

        public void Dispose()
        {
        }

        public void GenerateSummaryHeader()
        {
            Console.WriteLine("\nValidation Summary");
            Console.WriteLine("=============================================================================================");
            Console.WriteLine("------------Module---------------  -----------------Worst Error----------------  ---Result---");
            Console.WriteLine("Model   Sn    Npr[PSI]  ETol[%FS]  Ch Temp[C] Target[PSI] Delta[PSI] Error[%FS]  PASS/FAIL[#]");
            Console.WriteLine("---------------------------------  --------------------------------------------  ------------");
        }
    }
}
