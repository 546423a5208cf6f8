// Stand-ins for the bench devices: each answers the commands that CalValLib sends it, as CalValLib reads the answers.
using CalValLib;

namespace Bench;

public interface IDevice
{
    // the answer to one command line, or null for a command that is not answered
    string? Answer(string line);
}

// A Mensor CPC calibrator with two channels of two transducers each
public class Calibrator(BenchDevices bench, HashSet<int> absoluteRanges, double baro) : IDevice
{
    // full scale of the primary and secondary transducers of channels A and B
    private static readonly Dictionary<string, string> transducers = new()
    {
        ["A"] = "PRI,psi g,-15.00000,100.00000;SEC,psi g,-15.00000,15.00000",
        ["B"] = "PRI,psi g,-15.00000,1000.00000;SEC,psi g,-15.00000,100.00000",
    };
    private string channel = "A";
    private bool vented = true;

    public string? Answer(string line)
    {
        if (line == "ID?")
            return "MENSOR,CPC6000,612345,1.00";
        if (line == "CHAN?")
            return channel;
        if (line.StartsWith("CHAN "))
            channel = line[5..];
        else if (line == "listrange?")
            return transducers[channel];
        else if (line == "Autozero?")
            return "0,0,0,0";
        else if (line == "STABLE?")
            return "YES";
        else if (line == "VENT?")
            return vented ? "YES" : "NO";
        else if (line.EndsWith("RP"))
            return $"{bench.Applied:F5} psi";
        else if (line.EndsWith("ZO"))
        {
            bench.Applied = absoluteRanges.Contains(line[0] - '0') ? baro : 0;
            vented = true;
            return "OK";
        }
        else if (line[1..].StartsWith("GP ") || line[1..].StartsWith("GN "))
        {
            bench.Applied = double.Parse(line[4..]) * (line[2] == 'N' ? -1 : 1);
            vented = false;
            return "OK";
        }
        return null;
    }
}

// A 16 channel pressure scanner: it reads what the calibrator applies, plus a fixed offset a channel,
// and its temperatures follow the oven
public class Scanner(BenchDevices bench, ScannerConfig config, double[] offsets) : IDevice
{
    private const int Channels = 16;
    private const double CountsPerPsi = 10000;

    public Dictionary<string, string> Variables { get; } = new() { ["PROMPT"] = "DSA>", ["EU"] = "1", ["FPS"] = "1", ["PERIOD"] = "500" };
    public Dictionary<string, string> Profile { get; } = new() { ["AVG"] = "8", ["UNITSCAN"] = "PSI" };
    public List<string> Received { get; } = new();

    // counts to psi, then the field calibration's correction
    private readonly (double A, double B)[] cal = Enumerable.Repeat((0.0, 1 / CountsPerPsi), Channels).ToArray();
    private (double A, double B)[] fc = Enumerable.Repeat((0.0, 1.0), Channels).ToArray();
    private readonly List<(int Channel, double Actual, double Counts)> inserts = new();
    private string? calFile;
    private string? fcFile;

    public string Name => $"{config.Model}_{config.SerialNumber}";

    public string? Answer(string line)
    {
        Received.Add(line);
        var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (t.Length == 0 ? "" : t[0])
        {
            case "LIST":
                return $"SN {config.SerialNumber}\r\nMODEL {config.Model}\r\nNPR " +
                       string.Join(" ", config.PortRanges.Take(2).Select(p => $"{p.NPRMax} {p.NPRMin}"));
            case "SET":
                (Profile.ContainsKey(t[1]) ? Profile : Variables)[t[1]] = string.Join(' ', t[2..]);
                break;
            case "SCAN":
                return string.Join("\r\n", Enumerable.Range(1, int.Parse(Variables["FPS"])).Select(Frame));
            case "STATUS":
                return "READY";
            case "INSERT":
                inserts.Add((int.Parse(t[2]), double.Parse(t[3]), double.Parse(t[4])));
                break;
            case "FILL":
                return Fill(t[1]);
            case "CAL":
                cal[int.Parse(t[1]) - 1] = (double.Parse(t[2]), double.Parse(t[3]));
                break;
            case "FC":
                fc[int.Parse(t[1]) - 1] = (double.Parse(t[2]), double.Parse(t[3]));
                break;
            case "SAVE" when t[1] == "CAL":
                calFile = Coefficients("CAL", cal);
                break;
            case "SAVE" when t[1] == "FC":
                fcFile = Coefficients("FC", fc);
                break;
            case "RESET":
                fc = Enumerable.Repeat((0.0, 1.0), Channels).ToArray();
                break;
        }
        return null;
    }

    // the files the scanner serves over HTTP; it has no Fc file until one is saved
    public string? File(string name)
    {
        calFile ??= Coefficients("CAL", cal);
        if (name == "Dsa.cfg")
            return Settings(Variables);
        if (name == "Profile.cfg")
            return Settings(Profile);
        if (name == $"Cal_{config.SerialNumber}.cfg")
            return calFile;
        return name == $"Fc_{config.SerialNumber}.cfg" ? fcFile : null;
    }

    // FRAME <number> <pressure of each channel> <temperature of each channel>, in raw counts when EU is 0
    private string Frame(int number)
    {
        var eu = Variables["EU"] == "1";
        var press = Enumerable.Range(0, Channels).Select(c =>
        {
            var counts = Math.Round((bench.Applied + offsets[c % offsets.Length]) * CountsPerPsi);
            return eu ? (fc[c].A + fc[c].B * (cal[c].A + cal[c].B * counts)).ToString("F6") : counts.ToString();
        });
        var temp = eu ? bench.Temperature.ToString("F3") : Math.Round(100000 + bench.Temperature * 1000.0).ToString();
        return $"FRAME {number} {string.Join(' ', press)} {string.Join(' ', Enumerable.Repeat(temp, Channels))}";
    }

    // least squares fit of the inserted points, a line a channel
    private string Fill(string table)
    {
        var fit = table == "FC" ? fc : cal;
        var lines = new List<string>();
        foreach (var points in inserts.GroupBy(i => i.Channel))
        {
            var c = points.Key - 1;
            var x = points.Select(p => table == "FC" ? cal[c].A + cal[c].B * p.Counts : p.Counts).ToArray();
            var y = points.Select(p => p.Actual).ToArray();
            double mx = x.Average(), my = y.Average();
            var sxx = x.Sum(v => (v - mx) * (v - mx));
            var b = sxx == 0 ? fit[c].B : x.Zip(y).Sum(p => (p.First - mx) * (p.Second - my)) / sxx;
            fit[c] = (my - b * mx, b);
            lines.Add($"{table} {points.Key} {fit[c].A} {fit[c].B}");
        }
        inserts.Clear();
        return lines.Count == 0 ? "NO DATA" : string.Join("\r\n", lines);
    }

    private static string Coefficients(string table, (double A, double B)[] fit) =>
        string.Concat(fit.Select((f, c) => $"{table} {c + 1} {f.A} {f.B}\r\n"));

    private static string Settings(Dictionary<string, string> variables) =>
        string.Concat(variables.Select(v => $"SET {v.Key} {v.Value}\r\n"));
}

// An oven controller: a Thermotron acknowledges its commands and answers MODE?, the others do not acknowledge
public class Oven(BenchDevices bench, OvenConfig config) : IDevice
{
    private bool running;

    public string? Answer(string line)
    {
        var commands = config.Commands;
        var ack = config.ControllerType == "Thermotron" ? "OK" : null;
        if (line == commands.Start)
            running = true;
        else if (line == commands.Stop)
            running = false;
        else if (line == "MODE?")
            return running ? "16" : "2";
        else if (line == commands.GetPoint)
            return bench.Temperature.ToString();
        else if (line == commands.ReadTemp)
            return $"{bench.Temperature:F2}";
        else if (line.StartsWith(commands.SetPoint))
            bench.Temperature = float.Parse(line[commands.SetPoint.Length..]);
        else
            return null;
        return ack;
    }
}

// A vacuum pump switched by the calibrator's auxiliary output
public class Vacuum(VacuumConfig config) : IDevice
{
    public bool Running { get; private set; }

    public string? Answer(string line)
    {
        Running = line == config.Commands.Start || (Running && line != config.Commands.Stop);
        return "OK";
    }
}
