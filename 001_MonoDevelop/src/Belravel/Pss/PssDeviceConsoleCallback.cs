using System.Runtime.InteropServices;

namespace Belravel.Pss
{
	//
	//	Receives console output from the client app.
	//

	[UnmanagedFunctionPointer (CallingConvention.StdCall, CharSet = CharSet.Ansi, BestFitMapping = false)]
	public delegate void PssDeviceConsoleCallback (string message);
}
