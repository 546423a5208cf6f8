/*
 * Factory contract creating a pressure scanner or an RTD scanner from one scanner config.
 */
namespace CalValLib;

public interface IScannerFactory
{
    IScanner CreateScanner(ScannerConfig config);
    IRtd CreateRtdScanner(ScannerConfig config);
}
