/*
 * Chooses the marshaller for a calibration or validation run. A multi-temperature run needs both
 * Temperatures and Oven in the config and throws ArgumentException otherwise. A single-temperature
 * run gets the field marshaller, and only the field marshallers receive isManual.
 */
using System;

namespace CalValLib;

public class MarshallerFactory : IMarshallerFactory
{
    public ICalValMarshaller CreateCalibrationMarshaller(TestConfig config, bool multitemp, bool isManual)
    {
        string name = "Cal";

        if (multitemp)
        {
            if (config.Temperatures is not null && config.Oven is not null)
            {
                return new CalibrationMarshaller(config, name);
            }
            else
            {
                throw new ArgumentException("Invalid configuration for multi-temp calibration");
            }
        }
        else
        {
            return new FieldCalibrationMarshaller(config, name, isManual);
        }
    }

    public ICalValMarshaller CreateValidationMarshaller(TestConfig config, bool multitemp, bool zerocal, bool isManual)
    {
        // zerocal true names the run "Val" and false names it "Ar", and either validation
        // marshaller still receives zerocal.
        string name = zerocal ? "Val" : "Ar";

        if (multitemp)
        {
            if (config.Temperatures is not null && config.Oven is not null)
            {
                return new ValidationMarshaller(config, name, zerocal);
            }
            else
            {
                throw new ArgumentException("Invalid configuration for multi-temp validation");
            }
        }
        else
        {
            return new FieldValidationMarshaller(config, name, zerocal, isManual);
        }
    }
}
