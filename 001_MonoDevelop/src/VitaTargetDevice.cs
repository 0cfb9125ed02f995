/*
 * The Vita's serial link for the debugger. VitaTargetDevice opens the serial port the device id
 * names, with its debug print and debug interrupt lines; SerialStream reads and writes it for
 * SerialConnection; ConnectJob holds the device and the debugger's connection over it.
 */
using System;
using System.IO.Ports;

using Mono.Debugger.Soft;

sealed class VitaTargetDevice : IDisposable
{
	readonly SerialPort port;

	public VitaTargetDevice (string devId)
	{
		port = new SerialPort (devId);
	}

	public SerialStream Stream { get; private set; }

	// A port that is not there (yet) throws IOException.
	public void Initialize ()
	{
		port.Open ();
		Stream = new SerialStream (port);
	}

	public void EnableDebugPrintPort (bool enable)
	{
		port.DtrEnable = enable;
	}

	public void EnableDebugInterruptPort (bool enable)
	{
		port.RtsEnable = enable;
	}

	public void Dispose ()
	{
		port.Dispose ();
	}
}

sealed class SerialStream
{
	readonly SerialPort port;

	public SerialStream (SerialPort port)
	{
		this.port = port;
	}

	// Whether the link is open.
	public bool gd ()
	{
		return port.IsOpen;
	}

	// How many bytes wait to be read.
	public int qt ()
	{
		return port.BytesToRead;
	}

	public int qy (byte[] buf, int offset, int length)
	{
		return port.Read (buf, offset, length);
	}

	public void gd (byte[] buf, int offset, int length)
	{
		port.Write (buf, offset, length);
	}

	public void gf ()
	{
		port.Close ();
	}
}

sealed class ConnectJob : IDisposable
{
	public ConnectJob (VitaTargetDevice device)
	{
		Device = device;
		Connection = new SerialConnection (device.Stream);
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
