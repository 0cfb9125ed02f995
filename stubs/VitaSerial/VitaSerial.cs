// Stand-in for the Vita's USB serial link (VitaTargetDevice, SerialStream): not a USB serial port
// but a TCP connection on the loopback to the port that the setting VITA_SERIAL_PORT names, for
// whatever device id (a Mono runtime whose debugger agent listens there stands for the device's
// app). A port nobody listens on is a device that is not (yet) there. The link has no separate
// print and interrupt lines: enabling them needs only an open link.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

public sealed class VitaTargetDevice : IDisposable
{
	readonly string id;
	Socket socket;

	public VitaTargetDevice (string devId)
	{
		id = devId;
	}

	// The device's debug serial port, once initialized.
	public SerialStream DebugSerialPort { get; private set; }

	public void Initialize ()
	{
		int port;
		if (!int.TryParse (Environment.GetEnvironmentVariable ("VITA_SERIAL_PORT"), out port))
			throw new IOException ("No serial port for device " + id + ": VITA_SERIAL_PORT is not set");
		var s = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		try {
			s.Connect (IPAddress.Loopback, port);
		} catch (SocketException e) {
			s.Close ();
			throw new IOException ("The serial port of device " + id + " is not there", e);
		}
		socket = s;
		DebugSerialPort = new SerialStream (s);
	}

	public void EnableDebugPrintPort (bool enable)
	{
		CheckOpen ();
	}

	public void EnableDebugInterruptPort (bool enable)
	{
		CheckOpen ();
	}

	void CheckOpen ()
	{
		if (DebugSerialPort == null || !DebugSerialPort.gd ())
			throw new IOException ("The serial port of device " + id + " is not open");
	}

	public void Dispose ()
	{
		if (DebugSerialPort != null)
			DebugSerialPort.gf ();
	}
}

public sealed class SerialStream
{
	readonly Socket socket;
	volatile bool closed;

	internal SerialStream (Socket socket)
	{
		this.socket = socket;
	}

	// Whether the link is open: not closed here, nor by the other end.
	public bool gd ()
	{
		try {
			return !closed && !(socket.Poll (0, SelectMode.SelectRead) && socket.Available == 0);
		} catch (ObjectDisposedException) {
			return false;
		}
	}

	// How many bytes wait to be read.
	public int qt ()
	{
		return closed ? 0 : socket.Available;
	}

	public int qy (byte[] buf, int offset, int length)
	{
		return socket.Receive (buf, offset, length, SocketFlags.None);
	}

	public void gd (byte[] buf, int offset, int length)
	{
		try {
			while (length > 0) {
				int n = socket.Send (buf, offset, length, SocketFlags.None);
				offset += n;
				length -= n;
			}
		} catch (SocketException e) {
			throw new IOException ("The serial link is closed", e);
		}
	}

	public void gf ()
	{
		closed = true;
		socket.Close ();
	}
}
