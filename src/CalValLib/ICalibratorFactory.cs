/*
 * Factory contract that builds a calibrator from the test configuration by calibrator index.
 */
namespace CalValLib;

public interface ICalibratorFactory
{
    ICalibrator CreateCalibrator(TestConfig config, int calIndex, bool isManual = false);
}
