namespace Belravel.PsmT
{
    // Result codes of the native encrypter library.
    internal enum EdataStatus
    {
        Ok = 0,
    }

    // The kind of Edata file to write.
    public enum BelravelPsmEdataType
    {
        Standard = 0,
    }
}
