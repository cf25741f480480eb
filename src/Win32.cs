using System.Runtime.InteropServices;
using System.Text;

namespace NMideroHwAccCtrl
{
    /// <summary>
    /// kernel32's private-profile calls. Off Windows, stubs/kernel32.c, built as libkernel32.so,
    /// stands in for them.
    /// </summary>
    public static class Win32
    {
        [DllImport("kernel32")]
        public static extern bool WritePrivateProfileString(string section, string key, string value, string filePath);

        [DllImport("kernel32")]
        public static extern int GetPrivateProfileString(string section, string key, string defaultValue,
            StringBuilder retVal, int size, string filePath);
    }
}
