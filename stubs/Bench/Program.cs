// Stands in for the bench devices of a CalExpress test. Usage:
//   Bench <TestConfig.json> [--offsets psi,psi,...] [--baro psia]
// serves each device of the config at its address until the bench is stopped.
using System.Text.Json;
using Bench;
using CalValLib;

var config = JsonSerializer.Deserialize<TestConfig>(File.ReadAllText(args[0]))!;
string Option(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 ? args[i + 1] : fallback;
}

using var bench = new BenchDevices(config, Option("--offsets", "0").Split(',').Select(double.Parse).ToArray(),
    double.Parse(Option("--baro", "14.5")), Console.Out);
Console.WriteLine("bench ready");
await Task.Delay(Timeout.Infinite);
