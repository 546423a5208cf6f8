/// <summary>
/// Reporter contract, declared outside the CalValLib namespace, that writes per-serial-number lines
/// and generates a report.
/// </summary>
public interface IReporter
{
	void DumpLine(string serialNo, string msg);
	void GenerateReport(string path);
}
