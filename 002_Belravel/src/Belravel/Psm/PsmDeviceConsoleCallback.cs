using System.Runtime.InteropServices;

namespace Belravel.Psm
{
    // Receives console output from the client app.
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi, BestFitMapping = false)]
    public delegate void PsmDeviceConsoleCallback(string message);
}
