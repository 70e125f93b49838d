/*
 * Adapter interface kinds, cast by value to and from the driver's types.
 */
namespace Jaldeto.BGdcComs
{
	public enum AdapterInterface
	{
		HEX =	0,
		EzUSB = 1,
		CyUSB = 2,
	}
}
