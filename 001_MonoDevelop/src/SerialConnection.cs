/*
 * Adapts a SerialStream to the soft debugger's Connection transport, so debugger protocol traffic
 * travels over the serial link. Receive polls in 30 ms steps, and send always reports the full
 * length. Timeouts are ignored, and IOException on close is swallowed.
 */
using System.IO;
using System.Threading;

using Mono.Debugger.Soft;

sealed class SerialConnection : Connection
{
	SerialStream stream;

	public SerialConnection (SerialStream stream)
	{
		this.stream = stream;
	}
	
	protected override int TransportReceive (byte[] buf, int offset, int length)
	{
		while (stream.gd ()) {
			if (stream.qt () >= length)
				return stream.qy (buf, offset, length);

			Thread.Sleep (30);
		}

		// A return of 0 is reached only after the polling loop's condition fails.
		return 0;
	}

	protected override int TransportSend (byte[] buf, int offset, int length)
	{
		stream.gd (buf, offset, length);

		return length;
	}

	protected override void TransportSetTimeouts (int receive_timeout, int send_timeout)
	{
	}

	protected override void TransportClose ()
	{
		try {
			stream.gf ();
		} catch (IOException) {
		}
	}
}
