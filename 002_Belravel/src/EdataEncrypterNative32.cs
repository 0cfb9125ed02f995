using System.Runtime.InteropServices;
using Belravel.PsmT;

internal static class EdataEncrypterNative32
{
    [DllImport("psm_encrypter32.dll", CharSet = CharSet.Ansi, EntryPoint = "belravelPsmEdataEncrypt")]
    public static extern EdataStatus Encrypt(string first, string second, string third, BelravelPsmEdataType edataType, string fourth, int firstValue, string fifth, int secondValue);
}
