/*
 * The debugger's connection to a Vita: SerialConnection over the device's debug serial port
 * (VitaTargetDevice and its SerialStream: the device's USB serial link). Disposing the job ends
 * the connection and closes the device.
 */
using System;

using Mono.Debugger.Soft;

sealed class ConnectJob : IDisposable
{
	public ConnectJob (VitaTargetDevice device)
	{
		Device = device;
		Connection = new SerialConnection (device.DebugSerialPort);
	}

	public VitaTargetDevice Device { get; private set; }
	public SerialConnection Connection { get; private set; }

	public static implicit operator Connection (ConnectJob job)
	{
		return job.Connection;
	}

	public void Dispose ()
	{
		Connection.ForceDisconnect ();
		Device.Dispose ();
	}
}
