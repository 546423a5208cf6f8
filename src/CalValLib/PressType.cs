/*
 * Pressure measurement kinds; Undefined is first, so it is the enum's default value.
 */
namespace CalValLib;

public enum PressType
{
	Undefined, 
	Differential,
	Absolute,
	Gauge
}
