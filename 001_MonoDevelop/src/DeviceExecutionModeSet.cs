/*
 * Offers one execution mode for each device the device manager reports as available.
 */
using System.Collections.Generic;
using MonoDevelop.Core.Execution;

using MonoDevelop.Pss;

//
//	PSS devices execution modes.
//

sealed partial class DeviceExecutionModeSet : IExecutionModeSet
{
	//
	// IExecutionModeSet
	//
	IEnumerable<IExecutionMode> IExecutionModeSet.ExecutionModes
	{
		get
		{
			// The device list is read on each enumeration, so the modes follow current
			// availability.
			foreach (var device in PssSdk.DeviceManager.AvailableDevices)
			{
				yield return new DeviceExecutionMode(device);
			}
		}
	}
}
