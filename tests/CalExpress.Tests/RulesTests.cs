/*
 * Unit tests of the library's rules, each built from its classes directly. FakeDevice replies to
 * every line sent through the function it is given and records those lines in Sent.
 * RecordingDelayer records requested waits in Delays. The tests cover port pressure ranges,
 * calibrator schedules, the range walk and transducer checks, stability and autozero waits,
 * validation and coefficient tables, temperature stability and ovens, scanner autofill, error
 * events and device connections.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CalValLib;

namespace CalExpress.Tests;

public class PortConfigRules
{
    [Fact]
    public void PressuresTolerancesAndLimitsAreInferredFromTheNominalRange()
    {
        // A differential 0 to 10 mirrors its minimum to -10. Calibration spans 10% beyond at ±11,
        // validation the nominal ±10, and the tolerance is 0.04.
        var differential = new PortConfig(0, 10, null, null, "Differential");
        Assert.Equal(-10, differential.NPRMin);
        Assert.Equal((-11f, 11f), (differential.CalPressures.Min, differential.CalPressures.Max));
        Assert.Equal((-10f, 10f), (differential.ValPressures.Min, differential.ValPressures.Max));
        Assert.Equal(0.04f, differential.Tolerance);
        // At 100 the mirrored minimum would be -100, but it stops at -15.
        Assert.Equal(-15, new PortConfig(0, 100, null, null, "Differential").NPRMin);

        var absolute = new PortConfig(0, 15, null, null, "Absolute");
        // Absolute 0 to 15 calibrates from 2 to 16.5 (15 plus 10%) and validates from 2.2.
        Assert.Equal((2f, 16.5f), (absolute.CalPressures.Min, absolute.CalPressures.Max));
        Assert.Equal(2.2f, absolute.ValPressures.Min);

        // gauge vacuum stops at -14.7 psi; a positive minimum is under-driven
        Assert.Equal(-14.7f, new PortConfig(-14, 10, null, null, "Gauge").CalPressures.Min);
        // A gauge minimum of 5 is driven 10% under: 5 × 0.9 = 4.5.
        Assert.Equal(4.5f, new PortConfig(5, 10, null, null, "Gauge").CalPressures.Min);

        var high = new PortConfig(0, 1400, null, null, "Gauge");
        // 1400 plus 10% would be 1540, but calibration is held at 1500; validation keeps the
        // nominal 1400.
        Assert.Equal((1500f, 1400f), (high.CalPressures.Max, high.ValPressures.Max));
        // The tolerance depends on full scale: 0.1 at 1 psi, 0.05 at 600.
        Assert.Equal(0.1f, new PortConfig(0, 1, null, null, "Gauge").Tolerance);
        Assert.Equal(0.05f, new PortConfig(0, 600, null, null, "Gauge").Tolerance);

        // Point configs take over the derived limits. Calibration with no Min or Max still spans 0
        // to 11; validation keeps Min 1 and has its Max of 2000 cut to 1500.
        var given = new PortConfig(0, 10, new PressPointsConfig(3), new PressPointsConfig(3) { Min = 1, Max = 2000 }, "Gauge");
        Assert.Equal((0f, 11f), (given.CalPressures.Min, given.CalPressures.Max));
        Assert.Equal((1f, 1500f), (given.ValPressures.Min, given.ValPressures.Max));
    }

    [Fact]
    public void AnInvalidNominalRangeIsRefused()
    {
        // A minimum above the maximum throws ArgumentException; -5 to 0 for a gauge throws
        // ArgumentOutOfRangeException.
        Assert.Throws<ArgumentException>(() => new PortConfig(5, 1, null, null, "Gauge"));
        Assert.Throws<ArgumentOutOfRangeException>(() => new PortConfig(-5, 0, null, null, "Gauge"));
    }
}

public class CalibratorRules
{
    /// <summary>
    /// Builds a port with calibration points from 2 to max and two validation points over the same
    /// span, tagged with a range id.
    /// </summary>
    private static PortConfig Port(int rangeId, string type, float max, int points) =>
        new(0, max, new PressPointsConfig(points) { Min = 2, Max = max }, new PressPointsConfig(2) { Min = 2, Max = max }, type) { RangeId = rangeId };

    [Fact]
    public void EqualSchedulesOfARangeAreMergedAndTheRangeTakesTheZeroerOfItsType()
    {
        var calibrator = new Calibrator(new CalibratorConfig(), new FakeDevice(_ => null));
        calibrator.CalScheduleSet(Port(1, "Gauge", 10, 3));
        // A second, equal range-1 schedule is merged into the first, not added.
        calibrator.CalScheduleSet(Port(1, "Gauge", 10, 3));
        calibrator.CalScheduleSet(Port(2, "Absolute", 14, 4));
        calibrator.ValScheduleSet(Port(2, "Absolute", 14, 4));

        // 9 points are 3 from the merged gauge schedule, 4 from absolute calibration and 2 from
        // absolute validation; these are the 3 schedules.
        Assert.Equal(9, calibrator.NumSchedulePoints);
        Assert.Equal(3, calibrator.NumActiveSchedules);
        var gauge = Assert.Single(calibrator.RangeFromNdx(0).PressureSchedules);
        // Three points over 2 to 10 are evenly spaced: 2, 6, 10.
        Assert.Equal(new[] { 2f, 6f, 10f }, gauge);
        Assert.Equal(10, gauge.NominalPressure);
        // The gauge range gets the differential zeroer, checked by class name.
        Assert.Equal("DifferentialZeroer", calibrator.RangeFromNdx(0).zeroer.GetType().Name);
        Assert.Equal(PressType.Absolute, calibrator.RangeFromNdx(1).PressType);
        Assert.IsType<AbsoluteZeroer>(calibrator.RangeFromNdx(1).zeroer);
        // Only two ranges were set up, so index 2 throws.
        Assert.Throws<InvalidOperationException>(() => calibrator.RangeFromNdx(2).PressureSchedules);
    }

    [Fact]
    public async Task TheRangeWalkSkipsUnusedRangesAndSwitchesChannelBetweenRangesTwoAndThree()
    {
        var device = new FakeDevice(_ => null);
        var calibrator = new Calibrator(new CalibratorConfig(), new RecordingDelayer(), device);
        // Range 3 gets no schedule.
        foreach (var range in new[] { 1, 2, 4 })
            calibrator.ScheduleSet(range, new PressPointsConfig(2) { Min = 0, Max = 5 });

        await calibrator.Enable(default);
        // After Enable the walk goes 1, 2, 4, skipping 3.
        calibrator.NextRange();
        Assert.Equal(2, calibrator.ActiveRangeId);
        calibrator.NextRange();
        Assert.Equal(4, calibrator.ActiveRangeId);
        // Past the last range NextRange throws and the active range is back at 1.
        Assert.Throws<IndexOutOfRangeException>(calibrator.NextRange);
        Assert.Equal(1, calibrator.ActiveRangeId);
        // Only two channel commands are sent during the whole walk, one for each channel.
        Assert.Equal(new[] { "CHAN A", "CHAN B" }, device.Sent);
    }

    /// <summary>
    /// The device remembers the last CHAN sent, answers CHAN? with it, and looks up a bare
    /// listrange? under that channel. Check must leave the calibrator disconnected, even when it
    /// fails.
    /// </summary>
    private static Calibrator Checked(Dictionary<string, string> answers, params PortConfig[] ports)
    {
        var channel = "";
        var device = new FakeDevice(line =>
        {
            if (line.StartsWith("CHAN "))
                channel = line[5..];
            // For example, after CHAN B, listrange? is answered from the key "listrange? B".
            return line == "CHAN?" ? channel : answers.GetValueOrDefault(line == "listrange?" ? "listrange? " + channel : line);
        });
        var calibrator = new Calibrator(new CalibratorConfig { Name = "cpc" }, device);
        foreach (var port in ports)
            calibrator.CalScheduleSet(port);
        calibrator.Check();
        Assert.False(calibrator.Connected);
        return calibrator;
    }

    [Fact]
    public void CheckHoldsEachRangesScheduleToItsChannelsTransducer()
    {
        var cpc6000 = new Dictionary<string, string>
        {
            ["ID?"] = "MENSOR,CPC6000",
            ["listrange? A"] = "PRI,psi g,-15,100;SEC,psi g,-15,15",
            ["listrange? B"] = "PRI,psi g,-15,1000",
        };
        // Each of these fits: range 1 on A's secondary (15), range 2 on A's primary (100), range 4
        // on B's primary (1000).
        Checked(cpc6000, Port(1, "Gauge", 15, 2), Port(2, "Gauge", 100, 2), Port(4, "Gauge", 1000, 2));

        Assert.Equal("Pressure point 16.5PSI exceeds the max rating of the secondary transducer in CHANA",
            Assert.Throws<InvalidConfigurationException>(() => Checked(cpc6000, Port(1, "Gauge", 16.5f, 2))).Message);
        Assert.Equal("Pressure point 101PSI exceeds the max rating of the primary transducer in CHANA",
            Assert.Throws<InvalidConfigurationException>(() => Checked(cpc6000, Port(2, "Gauge", 101, 2))).Message);
        Assert.Equal("No secondary transducer found in CHANB for range id 3",
            Assert.Throws<InvalidConfigurationException>(() => Checked(cpc6000, Port(3, "Gauge", 10, 2))).Message);
        // With channel B listing no sensors, the check fails even though range 1 uses channel A.
        cpc6000["listrange? B"] = "NO INSTALLED SENSORS";
        Assert.Equal("No transducer detected in CHAN B",
            Assert.Throws<InvalidConfigurationException>(() => Checked(cpc6000, Port(1, "Gauge", 10, 2))).Message);

        // This ID answers a single listconfig? query that lists both channels, each followed by
        // its transducers.
        var cpc6050 = new Dictionary<string, string>
        {
            ["ID?"] = "MENSOR,CPC6050",
            ["listconfig?"] = "CHA,CPC;PRI,psi g,-15,100;SEC,psi g,-15,15;CHB,CPC;PRI,psi g,-15,1000;SEC,psi g,-15,200",
        };
        // Range 3 fits B's secondary at 200, while 1001 exceeds B's primary of 1000.
        Checked(cpc6050, Port(3, "Gauge", 200, 2));
        Assert.Throws<InvalidConfigurationException>(() => Checked(cpc6050, Port(4, "Gauge", 1001, 2)));
    }

    [Fact]
    public async Task WaitingForStableAndForAutozeroTimeOut()
    {
        // The first YES is followed by NO, so counting starts again; the four YES after it give
        // six STABLE? queries in all.
        var stable = new Queue<string>(new[] { "YES", "NO", "YES", "YES", "YES", "YES" });
        var device = new FakeDevice(line => line switch
        {
            "STABLE?" => stable.Count > 0 ? stable.Dequeue() : "NO",
            "1RP" => "5.00000 psi",
            "Autozero?" => "1,0,0,0",
            _ => null,
        });
        var calibrator = new Calibrator(new CalibratorConfig(), new RecordingDelayer(), device);
        calibrator.Connect();
        var progress = new ProgressEvent(this, "waiting");

        // four answers of YES in a row are stable
        await calibrator.WaitForStable(10, progress, default);
        Assert.Equal(6, device.Sent.Count(l => l == "STABLE?"));

        // The queue is now empty, so every answer is NO and a wait of 5 times out.
        await Assert.ThrowsAsync<TimeoutException>(() => calibrator.WaitForStable(5, progress, default));
        Assert.Equal(6, device.Sent.Count(l => l == "1RP"));
        // Autozero? gets the same answer each time, so three queries run out the wait of 3 and it
        // throws.
        await Assert.ThrowsAsync<TimeoutException>(() => calibrator.AutozeroAsync(3, default));
        Assert.Equal(3, device.Sent.Count(l => l == "Autozero?"));
    }

    [Fact]
    public async Task AWaitForStableThatTimesOutGoesOnButOneThatIsCancelledStopsTheStep()
    {
        var device = new FakeDevice(line => line == "STABLE?" ? "NO" : "OK");
        // This device never reports stable; the fourth argument is null.
        var calibrator = new HybridCalibrator(new CalibratorConfig(), new RecordingDelayer(), device, null!);
        calibrator.Connect();

        // A stable wait that times out does not throw: the zero step still goes on to MEASURE.
        await calibrator.GotoZeroAsync(1, default);
        Assert.Contains("MEASURE", device.Sent);

        device.Sent.Clear();
        // This token is cancelled from the start, so both steps throw before MEASURE.
        var stopped = new CancellationToken(true);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => calibrator.GotoPressureAsync(5, 10, stopped));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => calibrator.GotoZeroAsync(10, stopped));
        Assert.DoesNotContain("MEASURE", device.Sent);
    }

    [Fact]
    public async Task TheBarometricPressureIsReadAndSentWithAPointWhateverTheLocale()
    {
        // German culture formats 14.5 as 14,5; the scanner must still receive a point.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // The 1RP reply is the barometric pressure read while zeroing.
        var calibrator = new AbsoluteCalibrator(new CalibratorConfig(), new RecordingDelayer(), new FakeDevice(line => line == "STABLE?" ? "YES" : line == "1RP" ? "14.50000 psi" : "OK"), null!);
        var device = new FakeDevice(line => line == "STATUS" ? "READY" : null);
        calibrator.Connect();

        await calibrator.GotoZeroAsync(10, default);
        await new AbsolutePressureScanner(new ScannerConfig(), device, new RecordingDelayer()).CalzAsync(default, calibrator.BarometricPressure);
        Assert.Equal("MCALB 14.5", device.Sent[0]);
    }

    [Fact]
    public void TheFactoryPicksTheCalibratorForTheScannersTypes()
    {
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "configs", "hybrid-vacuum.json"));
        var config = JsonSerializer.Deserialize<TestConfig>(json)!;
        var factory = new CalibratorFactory();
        // With Vacuum null, building the hybrid calibrator fills in a manual vacuum.
        config.Vacuum = null;

        Assert.IsType<HybridCalibrator>(factory.CreateCalibrator(config, 0));
        Assert.True(config.Vacuum!.isManual);
        config.Scanners.RemoveAt(1);
        // With only the first scanner left the factory picks AbsoluteCalibrator, or
        // ManualCalibrator when the third argument is true.
        Assert.IsType<AbsoluteCalibrator>(factory.CreateCalibrator(config, 0));
        Assert.IsType<ManualCalibrator>(factory.CreateCalibrator(config, 0, true));
        // With every scanner but the first, a plain Calibrator is chosen.
        config.Scanners = JsonSerializer.Deserialize<TestConfig>(json)!.Scanners.Skip(1).ToList();
        Assert.IsType<Calibrator>(factory.CreateCalibrator(config, 0));
    }
}

public class DataRules
{
    private static CalData Data(int baseChannel, params CalPoint[] points)
    {
        // Each data set covers two channels from the given base channel.
        var data = new CalData(baseChannel, 2);
        foreach (var point in points)
            data.SetPoint(point);
        return data;
    }

    [Fact]
    public void ValidationPassesOnlyWithEveryPointInToleranceAndReportsTheWorst()
    {
        // On nominal 10, channel 1 at 10.003 is 0.03 %FS, inside 0.04; channel 2 at 10.01 is 0.1
        // %FS, outside it.
        var low = new ValidationRange(Data(1, new CalPoint([10.003, 10.01], [25, 25], 10, 10)), 10, 0.04f);
        // Channel 3 at 49.97 on 50 is -0.06 %FS, so it fails too.
        var high = new ValidationRange(Data(3, new CalPoint([49.97, 50], [25, 25], 50, 50)), 50, 0.04f);
        var data = new ValidationData("DSA3217", "101", [low, high]);

        Assert.Equal(new[] { true, false }, low.Points.Select(p => p.InSpec));
        Assert.False(data.Passed);
        Assert.Equal(2, data.NumFailedPoints);
        // The worst point is channel 2 at 0.1, the largest error in size.
        Assert.Equal((2, 0.1), (data.WorstPoint.Channel, Math.Round(data.WorstPoint.PercentFsError, 6)));
        Assert.Equal(-0.06, Math.Round(high.Points[0].PercentFsError, 6));
        Assert.True(new ValidationData("DSA3217", "102", [new ValidationRange(Data(1, new CalPoint([10, 10], [25, 25], 10, 10)), 10, 0.04f)]).Passed);
    }

    [Fact]
    public void TheTablesAverageEachTemperatureAndListEveryChannelOfEveryPoint()
    {
        // Channels 5 and 6. Two points at temperature index 0 (20 and 22 degrees) and one at index
        // 1 (40).
        var data = Data(5,
            new CalPoint([100, 200], [1000, 1002], 1, 1, 20, 0),
            new CalPoint([300, 400], [1004, 1006], 2, 2, 22, 0),
            new CalPoint([500, 600], [2000, 2000], 3, 3, 40, 1));

        // Each channel's index 0 averages 20 and 22 to 21. Its counts average too: (1000+1004)/2 =
        // 1002 for channel 5 and (1002+1006)/2 = 1004 for channel 6.
        Assert.Equal(new[] { "TEMP 5 0 21.0000 1002", "TEMP 5 1 40.0000 2000", "TEMP 6 0 21.0000 1004", "TEMP 6 1 40.0000 2000" },
            new TempTable(data).Select(t => t.ToString()));
        var inserts = new InsertTable(data);
        // 3 points times 2 channels give 6 rows.
        Assert.Equal(6, inserts.NumRows);
        Assert.Equal(new[] { "INSERT 1000 5 1.000000 100", "INSERT 1002 6 1.000000 200" }, inserts.Take(2).Select(i => i.ToString()));
    }
}

public class TemperatureRules
{
    /// <summary>
    /// Sixteen counts: fifteen fixed at 120000 and a last one that each call sets.
    /// </summary>
    private static double[] Counts(double last) => Enumerable.Repeat(120000.0, 15).Append(last).ToArray();

    [Fact]
    public void TemperaturesAreStableOnceAFullQueueSpreadsLessThanTheThreshold()
    {
        // The alarm holds the last 3 readings.
        var alarm = new TemperatureStableAlarm(3);
        var raised = false;
        alarm.RaiseStableEvent += (_, _) => raised = true;

        alarm.LogTemp(Counts(120000));
        alarm.LogTemp(Counts(120000));
        // Two readings do not fill the queue, so it is not stable and Diff throws.
        Assert.False(alarm.CheckStable());
        Assert.Throws<InvalidOperationException>(() => alarm.Diff);
        alarm.LogTemp(Counts(127000));
        // The queue 120000, 120000, 127000 spreads 7000 in its last value.
        Assert.Equal(7000, alarm.Diff);
        Assert.False(alarm.CheckStable());
        foreach (var _ in Enumerable.Range(0, 3))
            alarm.LogTemp(Counts(120100));
        // Three readings of 120100 replace the whole queue, so its spread is 0.
        Assert.True(alarm.CheckStable());

        alarm.HandleAlarm();
        Assert.True(raised);
        // After HandleAlarm raises the event, CheckStable is false again.
        Assert.False(alarm.CheckStable());
        // 25.1 is accepted against 25, but 25.2 is not.
        Assert.True(alarm.CheckTemp(25, 25.1));
        Assert.False(alarm.CheckTemp(25, 25.2));
    }

    private static TestConfig OvenConfig(string controllerType)
    {
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "configs", "multitemp-thermotron.json"));
        return JsonSerializer.Deserialize<TestConfig>(json.Replace("Thermotron", controllerType))!;
    }

    [Fact]
    public async Task AStaticDwellWaitsItsMinutesAndStopsWhenCancelled()
    {
        var delays = new RecordingDelayer();
        // MODE? is answered 16 and every other line OK.
        var device = new FakeDevice(line => line == "MODE?" ? "16" : "OK");
        var oven = new OvenFactory().CreateOven(OvenConfig("Thermotron"), device, delays);
        oven.ScheduleSet(new PointsConfig { NumPoints = 1, Min = 30, Max = 30 });
        oven.Enable();

        await oven.GotoTempAsync(30, 3, default);
        // The oven is started with RUNM, its mode is read, and then the set point goes out.
        Assert.Equal(new[] { "RUNM", "MODE?", "SETP1, 30" }, device.Sent);
        // A dwell of 3 is three one-minute delays.
        Assert.Equal(3, delays.Delays.Count(d => d == TimeSpan.FromMinutes(1)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => oven.GotoTempAsync(30, 3, new CancellationToken(true)));
    }

    [Fact]
    public async Task AWatlowSetsItsPointAgainUntilItReadsItBack()
    {
        var readBack = new Queue<string>(new[] { "20", "30" });
        // The read-back gives 20 first, then 30, then 20 from then on.
        var device = new FakeDevice(line => line == "SETP1?" ? readBack.Count > 0 ? readBack.Dequeue() : "20" : null);
        var oven = new OvenFactory().CreateOven(OvenConfig("Watlow 942"), device, new RecordingDelayer());
        oven.ScheduleSet(new PointsConfig { NumPoints = 1, Min = 30, Max = 30 });
        oven.Enable();

        await oven.GotoTempAsync(30, 1, default);
        // The first read-back of 20 does not match 30, so the point is set again, and the second
        // read matches.
        Assert.Equal(new[] { "RUNM", "SETP1, 30", "SETP1?", "SETP1, 30", "SETP1?" }, device.Sent);

        // one that never reads its point back sets it again until the run is stopped
        using var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        // Only the read-back of 20 is left now, so only the 200 ms cancellation ends the loop; the
        // ten-second limit keeps a never-ending loop from hanging the test.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Task.Run(() => oven.GotoTempAsync(40, 1, stop.Token)).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task AnOvenThatCannotBeEnabledEndsTheCollection()
    {
        var config = OvenConfig("Thermotron");
        var marshaller = new MarshallerFactory().CreateValidationMarshaller(config, true, true, false);
        // the oven does not acknowledge its start command
        ((MultiTempMarshaller)marshaller).Oven = new OvenFactory().CreateOven(config, new FakeDevice(_ => null), new RecordingDelayer());

        await Assert.ThrowsAsync<IOException>(() => marshaller.CollectDataAsync(default));
    }
}

public class ScannerConfigRules
{
    private static AutomagicScannerConfig Filled(string listId)
    {
        // Autofill sends LIST ID and fills the config from the SN, MODEL and NPR lines of the
        // answer.
        var config = new AutomagicScannerConfig("127.0.0.9", new FakeDevice(line => line == "LIST ID" ? listId : null));
        config.AutofillConfig();
        return config;
    }

    [Fact]
    public void TheModelNameGivesTheTypeAndTheChannelsOfEachRange()
    {
        var gauge = Filled("SN 7\r\nMODEL DSA3217\r\nNPR 10 0");
        Assert.Equal((7u, "DSA3217"), (gauge.SerialNumber, gauge.Model));
        Assert.Equal(("Gauge", 16u), (gauge.PortRanges[0].Type, gauge.PortRanges[0].NumChannels));

        var absolute = Filled("SN 8\r\nMODEL DSA3020\r\nNPR 15 0");
        Assert.True(absolute.IsAbsoluteModel());

        // An NPR line with two ranges gives two ranges of 8 channels at base 1 and 9, with NPRMax
        // 5 and 1.
        var dual = Filled("SN 9\r\nMODEL DSA3007\r\nNPR 5 0 1 0");
        Assert.Equal(new[] { ("Differential", 8u, 1u, 5f), ("Differential", 8u, 9u, 1f) },
            dual.PortRanges.Select(p => (p.Type, p.NumChannels, p.BaseChannel, p.NPRMax)));
    }
}

[Collection(nameof(StaticEvents))]
public class ErrorPaths
{
    [Fact]
    public void DeviceSetUpFailuresAreReportedAsErrorEvents()
    {
        var errors = new List<string>();
        EventHandler<CalValErrorEventArgs> collect = (_, e) => errors.Add(e.Msg);
        // The handler is removed in finally, so the static event does not keep collecting after
        // this test.
        Error.UpdateReceived += collect;
        try
        {
            // Subnet 127.0.201. keeps this bench apart from the others.
            var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "configs", "over-range.json")).Replace("127.0.0.", "127.0.201.");
            var config = JsonSerializer.Deserialize<TestConfig>(json)!;
            IMarshallerFactory factory = new MarshallerFactory();
            using (new Bench.BenchDevices(config, [0], 14.5, TextWriter.Null))
                Assert.Throws<InvalidConfigurationException>(() => factory.CreateCalibrationMarshaller(config, false).InitializeDevices());

            // nothing listens on the calibrator's port now
            Assert.ThrowsAny<SocketException>(() => factory.CreateValidationMarshaller(config, false, true).InitializeDevices());
            // Both failures also go out as error events, prefixed with the calibrator's name.
            Assert.Equal(new[]
            {
                "Calibrator cpc: Pressure point 50PSI exceeds the max rating of the secondary transducer in CHANA",
                "Calibrator cpc at 127.0.201.1:5025 is unresponsive",
            }, errors);
            Assert.Throws<ArgumentException>(() => factory.CreateCalibrationMarshaller(config, true));
        }
        finally
        {
            Error.UpdateReceived -= collect;
        }
    }

    [Fact]
    public async Task ABarometricPressureTypedInThatIsNoNumberStopsTheZero()
    {
        var device = new FakeDevice(line => line == "STATUS" ? "READY" : null);
        // The handler is replaced each time a prompt waits for an answer. The loop waits for it to
        // change before sending the next answer.
        var answered = Manual.responseHandler;
        var zero = new AbsoluteZeroer().Do(new ManualCalibrator(new CalibratorConfig()), [new AbsolutePressureScanner(new ScannerConfig(), device)], default);
        // the vent is confirmed, then the pressure typed in
        foreach (var answer in new[] { "", "fourteen" })
        {
            while (Manual.responseHandler == answered)
                await Task.Delay(10);
            answered = Manual.responseHandler;
            Manual.SetResponseHandler(answer);
        }

        // The typed pressure is not a number, so the zero throws FormatException and nothing
        // reaches the scanner.
        await Assert.ThrowsAsync<FormatException>(() => zero);
        Assert.Empty(device.Sent);
    }
}

public class DeviceConnectionRules
{
    [Fact]
    public async Task ALineThatTheDeviceCutsShortIsAnError()
    {
        // Port 0 lets the system choose a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The same short line is read three ways: blocking, blocking with a timeout of 5000, and
        // async.
        var reads = new Func<CalValLib.TcpClient, Task>[] { c => Task.Run(() => c.ReceiveLine()), c => Task.Run(() => c.ReceiveLine(5000)), c => Task.Run(() => c.ReceiveLineAsync()) };
        foreach (var read in reads)
        {
            var client = new CalValLib.TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            using (var device = listener.AcceptTcpClient())
                device.GetStream().Write("DSA>"u8);
            await Assert.ThrowsAsync<EndOfStreamException>(() => read(client).WaitAsync(TimeSpan.FromSeconds(10)));
            client.Close();
        }
        listener.Stop();
    }

    [Fact]
    public async Task AFileThatTheScannerDoesNotServeIsAFailedDownload()
    {
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "configs", "field-gauge.json")).Replace("127.0.0.", "127.0.202.");
        using var bench = new Bench.BenchDevices(JsonSerializer.Deserialize<TestConfig>(json)!, [0], 14.5, TextWriter.Null);
        var folder = Directory.CreateTempSubdirectory("calexpress").FullName;
        // The file server is on the bench scanner at address 2 of the subnet, which serves serial
        // 101.
        IFiles files = new HttpFileServer("127.0.202.2", "DSA3217");

        // Dsa.cfg lands in the folder first, so the second download of it finds the file already
        // there.
        await files.DownloadAsync(folder, "Dsa.cfg");
        // no Fc file until the scanner saves one; a file that is there already is not written over
        await Assert.ThrowsAsync<HttpRequestException>(() => files.DownloadAsync(folder, "Fc_101.cfg"));
        await Assert.ThrowsAsync<IOException>(() => files.DownloadAsync(folder, "Dsa.cfg"));
        Directory.Delete(folder, true);
    }
}
