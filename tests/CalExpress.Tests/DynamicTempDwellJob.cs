/*
 * Runs the automatic oven's dynamic dwell against a bench of devices. The first test serves the
 * dwell config on a subnet of its own and checks that the RTD readings, not the clock, end the
 * dwell. The second test swaps in an RTD that always throws and checks that the dwell still
 * returns. Both reach the private delayer and rtd fields of the oven's strategy by reflection, so
 * these fields must be replaced before any dwell starts.
 */
using System.Reflection;
using System.Text.Json;
using Bench;
using CalValLib;

namespace CalExpress.Tests;

/// <summary>
/// xUnit runs the classes of this collection one after another; ErrorPaths, which subscribes to the
/// static Error.UpdateReceived event, is in it as well.
/// </summary>
[CollectionDefinition(nameof(StaticEvents), DisableParallelization = true)]
public class StaticEvents;

[Collection(nameof(StaticEvents))]
public class DynamicTempDwellJob
{
    [Fact]
    public async Task TheDwellEndsOnceTheRtdTemperaturesAreStable()
    {
        // Subnet 127.0.200. keeps this bench apart from the ones ProgramRun numbers upward from
        // 127.0.1.
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "configs", "dynamic-dwell.json")).Replace("127.0.0.", "127.0.200.");
        var config = JsonSerializer.Deserialize<TestConfig>(json)!;
        using var bench = new BenchDevices(config, [0], 14.5, TextWriter.Null);
        new ScannerFactory().CreateScanner(config.Scanners[0]).SetUpDevice();
        var oven = new OvenFactory().CreateOven(config);
        // the strategy reads the RTDs a minute apart; here without the wait
        var strategy = ((AutomaticOven)oven).Strategy;
        strategy.GetType().GetField("delayer", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(strategy, new RecordingDelayer());
        oven.ScheduleSet(config.Temperatures!.CalTemperatures);
        oven.Enable();

        // Running on the thread pool lets WhenAny fail the test after one minute if the dwell
        // never ends, instead of hanging it.
        var dwell = Task.Run(() => oven.GotoTempAsync(25, 15, CancellationToken.None));
        Assert.Same(dwell, await Task.WhenAny(dwell, Task.Delay(TimeSpan.FromMinutes(1))));
        await dwell;

        // ten readings of unchanging RTD counts fill the alarm's queue; the oven is at its set point
        var sent = bench.Scanners[0].Received;
        Assert.Equal(10, sent.Count(l => l == "SCAN"));
        // The line sent just before the first SCAN must be SET EU 0.
        Assert.Equal("SET EU 0", sent[sent.IndexOf("SCAN") - 1]);
        oven.Disable();
    }

    private class BrokenRtd : IRtd
    {
        public Task<double[]> GetAveragedRtdCountsAsync(CancellationToken ct) => throw new IOException("no answer");
        public void Enable() { }
        public void Disable() { }
    }

    [Fact]
    public async Task ADwellWhoseRtdFailsEndsAtItsTime()
    {
        var config = JsonSerializer.Deserialize<TestConfig>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "configs", "dynamic-dwell.json")))!;
        // The FakeDevice answers nothing to any line, so the oven itself gets no replies.
        var oven = new OvenFactory().CreateOven(config, new FakeDevice(_ => null), new RecordingDelayer());
        var strategy = ((AutomaticOven)oven).Strategy;
        strategy.GetType().GetField("delayer", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(strategy, new RecordingDelayer());
        // Every RTD read now throws IOException, so stability can never be seen and the dwell has
        // to end when its time of 1 runs out.
        strategy.GetType().GetField("rtd", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(strategy, new BrokenRtd());

        var dwell = Task.Run(() => strategy.DwellAsync(1, new ProgressEvent(this, "dwell"), oven, CancellationToken.None));
        // Ten seconds is enough because the delayer only records the waits it is given.
        Assert.Same(dwell, await Task.WhenAny(dwell, Task.Delay(TimeSpan.FromSeconds(10))));
        await dwell;
    }
}
