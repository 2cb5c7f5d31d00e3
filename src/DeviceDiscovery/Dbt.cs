using System.Runtime.InteropServices;

namespace LinkTo.DeviceDiscovery;

/// <summary>
/// The Win32 structures that WM_DEVICECHANGE hands over in lParam.
/// </summary>
public static class Dbt
{
    [StructLayout(LayoutKind.Sequential)]
    public class DEV_BROADCAST_HDR
    {
        public int dbch_size;
        public int dbch_devicetype;
        public int dbch_reserved;
    }

    /// <summary>
    /// The port name follows the header as UTF-16 characters up to a NUL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class DEV_BROADCAST_PORT_W
    {
        public int dbcp_size;
        public int dbcp_devicetype;
        public int dbcp_reserved;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] dbcp_name = new byte[256];
    }
}
