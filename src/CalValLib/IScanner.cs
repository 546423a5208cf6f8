/*
 * Contract for one pressure scanner, identified by model and serial number. It covers readiness
 * waits, scanning, zeroing with an optional barometric value and point logging. It also covers
 * range matching against calibrator ranges and schedules, table uploads and coefficient downloads,
 * and processing of calibration or validation data.
 */
using System.Threading.Tasks;

namespace CalValLib;

public interface IScanner
{
	string Model { get; set; }
	string SerialNo { get; set; }
	bool IsReady { get; }
	string IpAddress { get; }
	string TcpPort { get; }

	Task ScanAsync(CancellationToken ct);
	Task WaitForReady(int timeout, CancellationToken ct);
	Task CalzAsync(CancellationToken ct, double baro = 0);
	void LogPoint(double actual, double target);

	/// <summary>
	/// ValidationMarshaller.InitializeDevices calls this once per scanner and treats any exception
	/// as an unresponsive device.
	/// </summary>
	void SetUpDevice();
	void SetVariable(string key, string val);

	bool Matches(int activeRangeId);
    bool MatchesScheduleCal(float min, float max);
    /// <summary>
    /// ValidationMarshaller keeps the scanners for which this returns true for a schedule's Min and
    /// Max, then calls PortRangeEnableVal on them with that schedule's config.
    /// </summary>
    bool MatchesScheduleVal(float min, float max);
	Task UploadTempTable();
	Task UploadInsertTable();
	Task DownloadLeastSqCoefficients();
	Task ProcessCalDataAsync(int numTemps);
	/// <summary>
	/// ValidationMarshaller.ProcessData calls this for each scanner with the same output path.
	/// </summary>
	void ProcessValData(string path);
    void Enable();
    void Disable();

    Task DownloadFile(string basepath, string filename);

	void PortRangeEnableCal(PointsConfig config);

	void PortRangeEnableVal(PointsConfig config);
}
