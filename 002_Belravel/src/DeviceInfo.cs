/*
 * One device entry filled by native ListDevices; field order and sizes must match that native
 * layout.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal struct DeviceInfo
{
    public Guid DeviceId;

    public Belravel.Psm.PsmDeviceType DeviceType;

    public int Online;

    public DeviceInfo.ReservedBlock Name;

    /// <summary>
    /// A fixed 128-byte block; Data names only its first byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 128)]
    [UnsafeValueType]
    public struct ReservedBlock
    {
        public byte Data;
    }
}
