/*
 * End-to-end jobs, each a ProgramRun that drives the program by lines on its standard input: load,
 * appName, easyConfig, start and stop. The assertions read the events the program writes back, the
 * files under the run's time-stamped output folder, and the lines each bench scanner received.
 * MultiTempCalibrationJob is abstract, and its three subclasses run the same test with a different
 * oven controller type.
 */
using System.Text.Json;

namespace CalExpress.Tests;

// One test a job, each run from the program's Main against a bench of its own, so the jobs run side by side.

public class LoadJob
{
    [Fact]
    public async Task LoadListsTheConfigAndRejectsOneItCannotResolve()
    {
        using var run = new ProgramRun("field-gauge");
        const string unresolvable = "Existing configuration contains unresolvable errors. Please create a new configuration.";

        // A valid config is echoed back in a logMessage holding its JSON, in which serial number
        // 102 appears.
        run.Send("load " + run.Config);
        await run.WaitForAsync("logMessage", m => m.Contains("\"SerialNumber\": 102"));
        // Truncated JSON cannot be parsed, so this load raises the unresolvable error.
        run.Send("load {\"Name\":");
        await run.WaitForAsync("errorEvent", e => e == unresolvable);
        // An NPRMax of -1 is below the range's minimum. This is logged and also raises the same
        // errorEvent, which is why two are expected at the end.
        run.Send("load " + run.Config.Replace("\"NPRMax\":10", "\"NPRMax\":-1"));
        await run.WaitForAsync("logMessage", m => m.Contains("NPR max point must be greater than NPR minimum"));

        Assert.Equal(new[] { unresolvable, unresolvable }, run.Events("errorEvent"));
    }
}

public class OutputPathJob
{
    [Fact]
    public async Task StartWritesUnderTheBasepathALogNamedForTheApp()
    {
        using var run = new ProgramRun("field-gauge");
        run.Send("appName Bench42");
        // The control object has no DoCalibrate or DoValidate flag, so a one-minute limit is
        // enough for the run to end.
        run.Start("{}");
        await run.FinishAsync(1);

        // The log file takes the appName sent earlier, the config copy keeps the config's own
        // Name, and received scanner files go under AsReceived/<serial>.
        Assert.True(File.Exists(Path.Combine(run.Output, "Log", "Bench42.log")));
        Assert.Contains("\"Name\": \"field-gauge\"", File.ReadAllText(Path.Combine(run.Output, "Log", "field-gauge.json")));
        Assert.StartsWith("SET PROMPT", File.ReadAllText(Path.Combine(run.Output, "AsReceived", "101", "Dsa.cfg")));
    }
}

public class EasyConfigJob
{
    [Fact]
    public async Task EasyConfigFillsAScannerConfigFromListId()
    {
        using var run = new ProgramRun("field-gauge");
        // The address is the run's subnet plus 3, and the scanner there answers as serial 102.
        run.Send($"easyConfig {run.Subnet}3");

        var config = JsonSerializer.Deserialize<JsonElement>(await run.WaitForAsync("easyConfig", _ => true));
        Assert.Equal(102u, config.GetProperty("SerialNumber").GetUInt32());
        Assert.Equal("DSA3217", config.GetProperty("Model").GetString());
        var range = config.GetProperty("PortRanges")[0];
        // NPRMax, channel count and type come from what the scanner reports, not from the sample
        // config.
        Assert.Equal(50, range.GetProperty("NPRMax").GetSingle());
        Assert.Equal(16u, range.GetProperty("NumChannels").GetUInt32());
        Assert.Equal("Gauge", range.GetProperty("Type").GetString());
    }
}

public class FieldCalibrationJob
{
    [Fact]
    public async Task FieldCalibrationWritesTheFieldCoefficientsIntoTheScanners()
    {
        // The bench channels read with offsets of 0.001 and 0.002 psi, in turn.
        using var run = new ProgramRun("field-gauge", "0.001,0.002");
        run.Start("""{"DoCalibrate":true}""");
        await run.FinishAsync();

        foreach (var file in new[] { "Dsa.cfg", "Cal_101.cfg", "Profile.cfg" })
            Assert.True(File.Exists(Path.Combine(run.Output, "AsReceived", "101", file)), file);
        // three points of 16 channels, in raw counts, for the 10 psi scanner
        var dat = File.ReadAllLines(Path.Combine(run.Output, "Log", "Cal_101.dat"));
        // Only the first three columns are compared: two pressure values and the temperature,
        // which stays 0 with no oven; the pressures match at 0, 5 and 10 psi.
        Assert.Equal(new[] { "0,0,0", "5,5,0", "10,10,0" }, dat.Select(l => string.Join(',', l.Split(',')[..3])));
        Assert.Equal("100020", dat[2].Split(',')[4]);
        // the least squares fit takes out each channel's offset, and the scanner saved it
        var fc = File.ReadAllLines(Path.Combine(run.Output, "Fc_101.cfg"));
        // The third field of the second line is the fitted offset, -0.002, which cancels the 0.002
        // psi bench offset; the fourth is a gain of 1.
        Assert.Equal(-0.002, double.Parse(fc[1].Split(' ')[2]), 9);
        Assert.Equal(1, double.Parse(fc[1].Split(' ')[3]), 9);
        // Scanner 102 is calibrated in the same run, and its bench device saw SAVE FC.
        Assert.True(File.Exists(Path.Combine(run.Output, "Cal_102.cfg")));
        Assert.Contains("SAVE FC", run.Scanner(102).Received);
    }
}

public class FieldValidationJob
{
    [Fact]
    public async Task FieldValidationReportsEachScannerAndRestoresItsSettings()
    {
        using var run = new ProgramRun("field-gauge", "0.001,0.01");
        run.Start("""{"DoValidate":true}""");
        await run.FinishAsync();

        var summary = run.Summary();
        // the 0.01 psi offset of every second channel is 0.1 %FS of 10 psi, over the 0.04 tolerance
        Assert.False(summary[0].GetProperty("passed").GetBoolean());
        // Only channels with the 0.01 offset fail; the 0.001 offset is 0.01 %FS, inside tolerance.
        Assert.Equal(24, summary[0].GetProperty("number_failed_points").GetInt32());
        Assert.Equal(0.1, summary[0].GetProperty("worst_point").GetProperty("PercentFsError").GetDouble(), 6);
        Assert.True(summary[1].GetProperty("passed").GetBoolean());
        Assert.True(File.Exists(Path.Combine(run.Output, "Log", "Val_101.xml")));
        // The row for channel 2 at 25 degrees and 10 psi ends with its error of 0.1000 and FAIL.
        Assert.EndsWith(",0.1000,FAIL", File.ReadAllLines(Path.Combine(run.Output, "Val_101.csv")).Single(l => l.StartsWith("2,25.0000,10.0000,")));

        // zeroed before the points; the original settings go back after them, PROMPT last
        var sent = run.Scanner(101).Received;
        Assert.True(sent.IndexOf("CALZ") < sent.IndexOf("SCAN"));
        // Only the final six lines are compared, so earlier commands of the restore do not affect
        // this check.
        Assert.Equal(new[] { "SET EU 1", "SET FPS 1", "SET PERIOD 500", "SET PROMPT DSA>", "SET AVG 8", "SET UNITSCAN PSI" },
            sent.TakeLast(6));
    }
}

public class CalibrateValidateRestoreJob
{
    [Fact]
    public async Task AfterBothTheScannersNamedGetTheirOriginalCoefficientsBack()
    {
        using var run = new ProgramRun("field-gauge", "0.001,0.01");
        // The second argument is the list of scanners to restore. ProgramRun sends it as
        // restoreFiles once a finished statusEvent arrives.
        run.Start("""{"DoCalibrate":true,"DoValidate":true}""", """["DSA3217_101"]""");
        // A 20-minute limit, longer than the default 15, for a run that calibrates and then
        // validates.
        await run.FinishAsync(20);

        Assert.Contains("""{"testStatus":"finished"}""", run.Events("statusEvent"));
        // the calibration took the offsets out, so both pass
        var summary = run.Summary();
        Assert.All(summary.EnumerateArray(), m => Assert.True(m.GetProperty("passed").GetBoolean()));
        // 101 had no Fc file when received, so its field calibration is reset; 102 keeps its new one
        Assert.Equal(new[] { "CAL 16 0 0.0001", "SAVE CAL", "RESET FC", "SAVE FC" }, run.Scanner(101).Received
            .SkipWhile(l => l != "CAL 1 0 0.0001").Take(19).TakeLast(4));
        // Scanner files are split on CRLF; 101's first FC line has offset 0 and gain 1.
        Assert.Equal("FC 1 0 1", run.Scanner(101).File("Fc_101.cfg")!.Split("\r\n")[0]);
        // Scanner 102 keeps a fitted negative offset from the calibration.
        Assert.StartsWith("FC 1 -0.00", run.Scanner(102).File("Fc_102.cfg"));
    }
}

/// <summary>
/// controllerType replaces the word Thermotron in the sample config text, so each subclass runs the
/// same body against another controller type.
/// </summary>
public abstract class MultiTempCalibrationJob(string controllerType)
{
    [Fact]
    public async Task MultiTempCalibrationFitsTheCoefficientsOverTheTemperatures()
    {
        using var run = new ProgramRun("multitemp-thermotron", "0.001,0.002", c => c.Replace("Thermotron", controllerType));
        run.Start("""{"DoCalibrate":true,"MultiTemp":true}""");
        await run.FinishAsync();

        // two points at each of the oven's two temperatures
        var dat = File.ReadAllLines(Path.Combine(run.Output, "Log", "Cal_201.dat"));
        // There is no 0 psi point here: 5 and 10 psi at 20 degrees, then again at 30.
        Assert.Equal(new[] { "5,5,20", "10,10,20", "5,5,30", "10,10,30" }, dat.Select(l => string.Join(',', l.Split(',')[..3])));
        var sent = run.Scanner(201).Received;
        // Each TEMP line holds the channel, the temperature index, the average temperature and the
        // average RTD count at it, as TempTable builds them.
        Assert.Contains("TEMP 16 0 20.0000 120000", sent);
        Assert.Contains("TEMP 16 1 30.0000 130000", sent);
        // 64 rows are 16 channels times 4 points.
        Assert.Equal(64, sent.Count(l => l.StartsWith("INSERT ")));
        // INSERT holds the temperature count, the channel, the pressure and the channel's pressure
        // count.
        Assert.Contains("INSERT 130000 2 10.000000 100020", sent);
        var cal = File.ReadAllLines(Path.Combine(run.Output, "Cal_201.cfg"));
        Assert.Equal(-0.002, double.Parse(cal[1].Split(' ')[2]), 9);
        Assert.Equal(0.0001, double.Parse(cal[1].Split(' ')[3]), 12);
    }
}

public class ThermotronCalibrationJob() : MultiTempCalibrationJob("Thermotron");

public class WatlowCalibrationJob() : MultiTempCalibrationJob("Watlow 942");

public class DefaultOvenCalibrationJob() : MultiTempCalibrationJob("Espec");

public class MultiTempValidationJob
{
    [Fact]
    public async Task MultiTempValidationReportsThePointsOfEachTemperature()
    {
        using var run = new ProgramRun("multitemp-thermotron", "0.001,0.02");
        run.Start("""{"DoValidate":true,"MultiTemp":true}""");
        await run.FinishAsync();

        var summary = run.Summary();
        // 32 is the 8 channels with the 0.02 offset times 4 points, two at each temperature.
        Assert.Equal(32, summary[0].GetProperty("number_failed_points").GetInt32());
        var csv = File.ReadAllLines(Path.Combine(run.Output, "Val_202.csv"));
        Assert.Equal(2, csv.Count(l => l.StartsWith("2,20.0000,")));
        Assert.Equal(2, csv.Count(l => l.StartsWith("2,30.0000,")));
        // Here too, the restore of settings ends with SET UNITSCAN PSI.
        Assert.Equal("SET UNITSCAN PSI", run.Scanner(202).Received.Last());
    }
}

public class AbsoluteScannersJob
{
    [Fact]
    public async Task MixedScannersGetAHybridCalibratorAndTheBarometricZero()
    {
        using var run = new ProgramRun("hybrid-vacuum");
        run.Start("""{"DoValidate":true}""");
        await run.FinishAsync();

        var log = File.ReadAllText(Path.Combine(run.Output, "Log", "CalExpress.log"));
        // A config with both absolute and gauge scanners makes the factory build the hybrid
        // calibrator, which starts its vacuum without error.
        Assert.Contains("Creating Hybrid Calibrator with an automatic vacuum", log);
        Assert.DoesNotContain("Failed to start vacuum", log);
        // the absolute scanner is zeroed to the barometric pressure read at vent, the gauge one by CALZ
        Assert.Contains("MCALB 14.5", run.Scanner(301).Received);
        Assert.Contains("CALZ", run.Scanner(302).Received);
        var summary = run.Summary();
        Assert.All(summary.EnumerateArray(), m => Assert.True(m.GetProperty("passed").GetBoolean()));
        Assert.Contains("<Target>14</Target>", File.ReadAllText(Path.Combine(run.Output, "Log", "Val_301.xml")));
    }
}

public class ManualTestJob
{
    [Fact]
    public async Task AManualTestTakesThePressuresTypedIn()
    {
        using var run = new ProgramRun("field-gauge");
        // No scanners are restored. The seven answers go out in turn to prompts that need feedback
        // or say ENTER. Five answer the prompts that ask for a value, one of them empty.
        run.Start("""{"DoCalibrate":true,"Manual":true}""", null, "", "0", "5.01", "", "0", "50.02", "");
        await run.FinishAsync();

        var prompts = run.Events("manualEvent").Select(e => JsonSerializer.Deserialize<JsonElement>(e)).ToList();
        Assert.Equal(5, prompts.Count(p => p.GetProperty("needValue").GetBoolean()));
        // an empty reading is logged as an error and recorded as 9999
        Assert.Equal(new[] { "0", "5.01", "9999" }, File.ReadAllLines(Path.Combine(run.Output, "Log", "Cal_101.dat")).Select(l => l.Split(',')[1]));
        // Scanner 102's file has two readings, its 0 and 50.02 answers.
        Assert.Equal(new[] { "0", "50.02" }, File.ReadAllLines(Path.Combine(run.Output, "Log", "Cal_102.dat")).Select(l => l.Split(',')[1]));
        Assert.Contains("ManCal,ERROR", File.ReadAllText(Path.Combine(run.Output, "Log", "CalExpress.log")));
    }
}

public class StopJob
{
    [Fact]
    public async Task StopEndsTheRunEarlyAndStillRestoresTheSettings()
    {
        using var run = new ProgramRun("field-gauge");
        run.Start("""{"DoValidate":true}""");
        // Waiting for a status event that carries a pressure makes the stop arrive mid-run; the
        // wait allows up to 180 seconds.
        await run.WaitForAsync("statusEvent", s => s.Contains("\"pressure\""), 180);
        run.Send("stop");
        // Two minutes is enough, since a stop should end the run quickly.
        await run.FinishAsync(2);

        // The error reported is the default message of OperationCanceledException.
        Assert.Equal("The operation was canceled.", run.Events("errorEvent").Single());
        // A stopped validation sends no summary.
        Assert.Empty(run.Events("summaryEvent"));
        Assert.Contains("ValProcess exited early", File.ReadAllText(Path.Combine(run.Output, "Log", "CalExpress.log")));
        Assert.Equal("SET UNITSCAN PSI", run.Scanner(102).Received.Last());
    }
}
