/*
 * Factory contract for calibration and validation marshallers; only validation takes a zerocal
 * flag.
 */
namespace CalValLib;

public interface IMarshallerFactory
{
    ICalValMarshaller CreateCalibrationMarshaller(TestConfig config, bool multitemp, bool isManual = false);
    ICalValMarshaller CreateValidationMarshaller(TestConfig config, bool multitemp, bool zerocal, bool isManual = false);
}
