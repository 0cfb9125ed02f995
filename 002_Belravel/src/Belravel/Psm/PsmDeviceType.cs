/*
 * Device kinds with fixed int values, as DeviceInfo.DeviceType holds them.
 */
using System.Reflection;

[assembly: AssemblyVersion("1.0.0.0")]

namespace Belravel.Psm
{
	public enum PsmDeviceType : int
	{
		Simulator = 0,
		PsVita = 1,
		Android = 2
	}
}
