using System.Runtime.InteropServices;

namespace NMideroHwAccCtrl
{
    /// <summary>
    /// Entries of the port I/O driver's user-mode library. On Windows the driver's own NuvDrv.dll
    /// answers them; elsewhere stubs/nuvdrv.c, built as libNuvDrv.so, stands in for it.
    /// </summary>
    public class DriverManager
    {
        private const string NUVDRV_LIBRARY = "NuvDrv";

        [DllImport(NUVDRV_LIBRARY)]
        protected static extern bool InitDriver();

        [DllImport(NUVDRV_LIBRARY)]
        protected static extern bool LoadDriver();

        [DllImport(NUVDRV_LIBRARY)]
        protected static extern void ReleaseDriver();

        [DllImport(NUVDRV_LIBRARY)]
        protected static extern void UnLoadDriver();

        [DllImport(NUVDRV_LIBRARY)]
        protected static extern void outportb(ushort port, byte value);

        [DllImport(NUVDRV_LIBRARY)]
        protected static extern void inportb(ushort port, out byte value);
    }
}
