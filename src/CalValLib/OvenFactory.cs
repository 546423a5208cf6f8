/*
 * Builds the oven controller for multi-temperature runs; every overload requires Temperatures and
 * Oven and otherwise throws ArgumentException. A dwell strategy is chosen first and then passed
 * into the oven. With DynamicTempDwell set it is an AutoDwellStrategy built from the first
 * configured scanner; otherwise it is a static one. The overload taking only a client always
 * builds an AutomaticOven. Only the overload that also takes a delayer hands it to the static
 * strategy and the oven.
 */
using System;
using System.Linq;

namespace CalValLib;

public class OvenFactory : IOvenFactory
{
    public IOven CreateOven(TestConfig config)
    {
        if (config.Temperatures is not null && config.Oven is not null)
        {
            IDwellStrategy strat;

            // Used if the custom logic for dynamic temp is wanted.
            if (config.Temperatures.DynamicTempDwell)
            {
                // Get first scanner
                var cfg = config.Scanners.FirstOrDefault();
                // With no scanners configured, dynamic dwell has no scanner to use for the RTD, so
                // this throws InvalidOperationException. Only this overload logs the error first.
                if (cfg is not null)
                {
                    Logger.LogLine(LogLevel.Info, "OvenFactory", $"DynamicTempDwell requested, using {cfg.Model}_{cfg.SerialNumber} for rtd");
                    strat = new AutoDwellStrategy(cfg);
                }
                else
                {
                    Logger.LogLine(LogLevel.Error, "OvenFactory", "ScannerConfig is null!");
                    throw new InvalidOperationException();
                }
            }
            else
            {
                strat = new StaticDwellStrategy();
            }

            // Can either be a watlow, async, or static oven.
            switch (config.Oven.ControllerType)
            {
                // ControllerType is matched as an exact, case-sensitive string. "Watlow 942" gives
                // a WatlowOven and "Thermotron" an AutomaticOven; any other value, a misspelling
                // included, gives a DefaultOven.
                case "Watlow 942":
                    return new WatlowOven(config.Oven, strat);
                case "Thermotron":
                    return new AutomaticOven(config.Oven, strat);
                default:
                    return new DefaultOven(config.Oven, strat);
            }
        }
        else
        {
            throw new ArgumentException("Invalid configuration for multitemp calibration");
        }
    }

    // used for mock testing
    public IOven CreateOven(TestConfig config, ITcpClient mock)
    {
        if (config.Temperatures is not null && config.Oven is not null)
        {
            IDwellStrategy strat;

            // Used if the custom logic for dynamic temp is wanted.
            if (config.Temperatures.DynamicTempDwell)
            {
                // Get first scanner
                var cfg = config.Scanners.FirstOrDefault();
                if (cfg is not null)
                {
                    strat = new AutoDwellStrategy(cfg);
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            else
            {
                strat = new StaticDwellStrategy();
            }

            // ControllerType is not read here; every valid config yields an AutomaticOven using
            // the given client.
            return new AutomaticOven(config.Oven, strat, mock);
        }
        else
        {
            throw new ArgumentException("Invalid configuration for multitemp calibration");
        }
    }

    // used for mock testing
    public IOven CreateOven(TestConfig config, ITcpClient mock, IAsyncDelayer mockWait)
    {
        if (config.Temperatures is not null && config.Oven is not null)
        {
            IDwellStrategy strat;

            // Used if the custom logic for dynamic temp is wanted.
            if (config.Temperatures.DynamicTempDwell)
            {
                // Get first scanner
                var cfg = config.Scanners.FirstOrDefault();
                if (cfg is not null)
                {
                    strat = new AutoDwellStrategy(cfg);
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            else
            {
                // Only the static strategy takes the injected delayer; AutoDwellStrategy is built
                // from the scanner config alone in every overload.
                strat = new StaticDwellStrategy(mockWait);
            }

            // Can either be a watlow, async, or static oven.
            switch (config.Oven.ControllerType)
            {
                case "Watlow 942":
                    return new WatlowOven(config.Oven, strat, mock, mockWait);
                case "Thermotron":
                    return new AutomaticOven(config.Oven, strat, mock, mockWait);
                default:
                    return new DefaultOven(config.Oven, strat, mock, mockWait);
            }
        }
        else
        {
            throw new ArgumentException("Invalid configuration for multitemp calibration");
        }
    }
}
