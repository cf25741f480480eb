/*
 * Drives board hardware through a pair of I/O ports used as index and data: each register byte is
 * reached by writing its number to iIDX and then reading or writing iDAT. lpc_read and lpc_write
 * wrap one 32-bit memory access in that scheme, opening the sequence, enabling device 0x0D,
 * loading address, mode and data bytes, then disabling and closing again, so each call stands
 * alone. The GPIO helpers do byte-lane read-modify-write on top of them, the pad helpers turn a
 * pad code into a register byte and bit, and the watchdog helpers program registers at
 * AST2500_WDT_BASE. MideroHwCtrl_Load and MideroHwCtrl_UnLoad bring the DriverManager driver up
 * and down, and the remaining methods wrap Win32 INI calls and log4net.
 */
using System;
using System.Diagnostics;
using System.Text;
using log4net;

namespace NMideroHwAccCtrl
{
    public class MideroHwAccCtrl : DriverManager
    {
        private const string MIDERO_HW_LOCK = "MideroHwAccCtrl";   //Default Lock Name
        private const string MIDERO_HM_LOCK = "MideroHealthManager";
        private const string MIDERO_MEM_LOCK = "MideroMemAccCtrl";

        /// <summary>
        /// Public and writable; every port helper reads iIDX and iDAT at call time, so changing
        /// them redirects all later accesses, which by default go to 0x2E and 0x2F.
        /// </summary>
        public static ushort iIDX = 0x2E;
        public static ushort iDAT = 0x2F;

        private const UInt32 AST2500_GPIO_BASE      = 0x1E780000;
        /// <summary>
        /// The watchdog helpers touch offsets 0x00, 0x04, 0x08, 0x0C and 0x18 from this base.
        /// </summary>
        private const UInt32 AST2500_WDT_BASE       = 0x1E785000;

        /// <summary>
        /// Passed unchanged to both INI helpers, so it has to be set before IniReadValue or
        /// IniWriteValue is called.
        /// </summary>
        public static string IniPath;
        
        private static readonly ILog Log = LogManager.GetLogger("MideroHwAccCtrl");

        public struct NUVDRV_IOACCESS_CONFIG
        {
            public UInt16 Port;
            public byte[] Cmds;
        };

        private static string installPath = string.Empty;

        /// <summary>
        /// Tries InitDriver first and only loads the driver when that fails, then retries
        /// InitDriver once; false comes back if LoadDriver or the second InitDriver fails, and
        /// success is logged only on the true path.
        /// </summary>
        public static bool MideroHwCtrl_Load()
        {
            if (!InitDriver())
            {
                if (!LoadDriver())
                    return false;
                if (!InitDriver())
                    return false;
            }
            LogInfo("MideroHwCtrl_Load OK.");
            return true;
        }

        /// <summary>
        /// Releases before unloading; the two calls run in this order and their results are not
        /// checked.
        /// </summary>
        public static void MideroHwCtrl_UnLoad()
        {
            LogInfo("Release Driver.");
            ReleaseDriver();
            UnLoadDriver();
        }

        /// <summary>
        /// Writes 0xA5 twice to the index port; lpc_read and lpc_write start with this and end with
        /// close_aspeed_sio_password, which writes 0xAA.
        /// </summary>
        private static void open_aspeed_sio_password()
        {
            outportb(iIDX, 0xa5);
            outportb(iIDX, 0xa5);
        }

        private static void close_aspeed_sio_password()
        {
            outportb(iIDX, 0xaa);
        }

        /// <summary>
        /// Selects the device number through index 0x07 before writing 1 to index 0x30;
        /// disable_aspeed_LDU repeats the selection and writes 0 instead.
        /// </summary>
        private static void enable_aspeed_LDU(byte jldu_number)
        {
            outportb(iIDX, 0x07);
            outportb(iDAT, jldu_number);
            outportb(iIDX, 0x30);
            outportb(iDAT, 0x01);
        }

        private static void disable_aspeed_LDU(byte jldu_number)
        {
            outportb(iIDX, 0x07);
            outportb(iDAT, jldu_number);
            outportb(iIDX, 0x30);
            outportb(iDAT, 0x00);
        }

        /// <summary>
        /// Loads the address into indexes 0xF0 to 0xF3 most significant byte first, so 0x1E780004
        /// goes out as 0x1E, 0x78, 0x00, 0x04, sets the mode in 0xF8, reads 0xFE, then rebuilds the
        /// result from indexes 0xF4 to 0xF7 in the same byte order.
        /// </summary>
        private static uint lpc_read(uint ulAddress, byte jmode)
        {
            uint ulData=0;
            byte jTmp = 0;

            open_aspeed_sio_password();
            enable_aspeed_LDU(0x0D);

            outportb(iIDX, 0xF0);
            outportb(iDAT, (byte)((ulAddress & 0xFF000000) >> 24));
            outportb(iIDX, 0xF1);
            outportb(iDAT, (byte)((ulAddress & 0xFF0000) >> 16));
            outportb(iIDX, 0xF2);
            outportb(iDAT, (byte)((ulAddress & 0xFF00) >> 8));
            outportb(iIDX, 0xF3);
            outportb(iDAT, (byte)(ulAddress & 0xFF));

            outportb(iIDX, 0xF8);
            
            {
                byte jOrgVal;
                inportb(iDAT, out jOrgVal);
                // Keeps bits 2 to 7 of the current 0xF8 value and ORs in jmode; every caller in
                // this class passes 2.
                outportb(iDAT, (byte)((jOrgVal & 0xFC) | jmode));
            }

            outportb(iIDX, 0xFE);

            // Polling, avoid timing sync issue
            {
                byte tmp;

                inportb(iDAT , out tmp);   
            }    
            // Each byte is shifted into its place and ORed in, so 0xF4 supplies bits 24 to 31 and
            // 0xF7 bits 0 to 7.
            outportb(iIDX, 0xF4);
            inportb(iDAT, out jTmp);
            ulData |= (uint)jTmp << 24;
            outportb(iIDX, 0xF5);
            inportb(iDAT, out jTmp);
            ulData |= (uint)jTmp << 16;
            outportb(iIDX, 0xF6);
            inportb(iDAT, out jTmp);
            ulData |= (uint)jTmp << 8;
            outportb(iIDX, 0xF7);
            inportb(iDAT, out jTmp);
            ulData |= jTmp;
            
            disable_aspeed_LDU(0x0D);
            close_aspeed_sio_password();

            return ulData;
        }

        /// <summary>
        /// Same address sequence as lpc_read, followed by the data in indexes 0xF4 to 0xF7 most
        /// significant byte first, so 0x01000000 goes out as 0x01, 0x00, 0x00, 0x00.
        /// </summary>
        private static void lpc_write(uint ulAddress, UInt32 uldata, byte jmode)
        {
            open_aspeed_sio_password();
            enable_aspeed_LDU(0x0D);

            outportb(iIDX, 0xF0);
            outportb(iDAT, (byte)((ulAddress & 0xFF000000) >> 24));
            outportb(iIDX, 0xF1);
            outportb(iDAT, (byte)((ulAddress & 0xFF0000) >> 16));
            outportb(iIDX, 0xF2);
            outportb(iDAT, (byte)((ulAddress & 0xFF00) >> 8));
            outportb(iIDX,0xF3);
            outportb(iDAT, (byte)(ulAddress & 0xFF));
            outportb(iIDX, 0xF4);
            outportb(iDAT, (byte)((uldata & 0xFF000000) >> 24));
            outportb(iIDX, 0xF5);
            outportb(iDAT, (byte)((uldata & 0xFF0000) >> 16));
            outportb(iIDX, 0xF6);
            outportb(iDAT, (byte)((uldata & 0xFF00) >> 8));
            outportb(iIDX, 0xF7);
            outportb(iDAT, (byte)(uldata & 0xFF));
            outportb(iIDX, 0xF8);
            {
                byte jOrgVal;
                inportb(iDAT, out jOrgVal);
                outportb(iDAT, (byte)((jOrgVal & 0xFC) | jmode));
            }

            outportb(iIDX, 0xFE);
            outportb(iDAT, 0xCF);    //instead of read data
                       
            disable_aspeed_LDU(0x0D);
            close_aspeed_sio_password();
        }

        // iGpioOffset is the address relative to GPIO base address
        // For example, if we want to read GPIOAEx register, which base addrss is 0x1E780070
        // we need to pass iGpioOffset = 0x070
        public static void Write_AspeedGPIO(ushort iGpioOffset, UInt32 iGpioVal)
        {
            // Before every access, fixed values go to GPIO base plus 0x60 and plus 0x64, so one
            // Write_AspeedGPIO costs four LPC accesses: two setup writes, a read and a write.
            UInt32 uiAddr = 0x1E780060;
            UInt32 uiVal = 0x01000000;
            lpc_write(uiAddr, uiVal, 2);

            uiAddr = 0x1E780064;
            uiVal = 0;
            lpc_write(uiAddr, uiVal, 2);

            // The offset is rounded down to a 4-byte word; offset 0x005 reads the word at
            // 0x1E780004 and its low two bits, 1, pick the byte lane.
            uiAddr = AST2500_GPIO_BASE + (uint)(iGpioOffset & 0xFFFC);

            uiVal = lpc_read(uiAddr, 2);
            // For offset 0x005 the shift is 8, so bits 8 to 15 are cleared and iGpioVal shifted
            // left by 8 is ORed in, leaving the other three bytes of the word as read.
            uiVal &= ~((uint)0xFF << ((iGpioOffset & 0x3) * 8));
            uiVal |=  iGpioVal << ((iGpioOffset & 0x3) * 8);
            lpc_write(uiAddr, uiVal, 2);
        }

        // iGpioOffset is the address relative to GPIO base address
        // For example, if we want to read GPIOA register, which base addrss is 0x1E780000
        // we need to pass iGpioOffset = 0x000
        public static UInt32 Read_AspeedGPIO(UInt16 iGpioOffset)
        {
            UInt32 uiAddr = 0x1E780060;
            UInt32 uiVal = 0x01000000;
            lpc_write(uiAddr, uiVal, 2);

            uiAddr = 0x1E780064;
            uiVal = 0;
            lpc_write(uiAddr, uiVal, 2);

            uiAddr = AST2500_GPIO_BASE + (uint)(iGpioOffset & 0xFFFC);

            uiVal = lpc_read(uiAddr, 2);
            // Shifting by the lane moves the wanted byte into bits 0 to 7 but keeps the higher
            // bytes above it; offset 0x006 shifts by 16, so bits 8 to 15 then hold the byte at
            // offset 0x007.
            uiVal >>= ((iGpioOffset & 3) * 8);

            return uiVal;
        }


        /// <summary>
        /// The high nibble of GpioPad picks the register byte, 0xA0 to 0xD0 giving offsets 0x004 to
        /// 0x007, and the low nibble picks bit 0 to 7; any other nibble throws
        /// ArgumentOutOfRangeException before or after the read.
        /// </summary>
        public static void GpioSetDirection(UInt32 GpioPad, UInt32 DirVal)
        {
            UInt16 GpioOffset = 0;   // GPIO offset address relative to GPIO Base
            UInt32 GpioCtrlVal = 0;  // GPIO config register value

            switch(GpioPad & 0xf0)
            {
                case 0xA0:  // GPIOA ~ GPIOH
                    GpioOffset = 0x004;
                    break;

                case 0xB0:  // GPIOI ~ GPIOP
                    GpioOffset = 0x005;
                    break;

                case 0xC0:  // GPIOQ ~ GPIOX
                    GpioOffset = 0x006;
                    break;

                case 0xD0:  // GPIOY ~ GPIOZ and GPIOAA ~ GPIOAC
                    GpioOffset = 0x007;
                    break;

		        default:
                    throw new ArgumentOutOfRangeException();
            }

            // Read GPIO Config Register before update
            GpioCtrlVal = Read_AspeedGPIO(GpioOffset);

            // DirVal with bit 0 set clears the pad's bit, anything else sets it; for GpioPad 0xB3
            // and DirVal 1, offset 0x005 is read and ANDed with 0xF7.
            switch(GpioPad & 0x0f)
            {
                case 0x00:
                    if ((DirVal & 0x01) == 0x01)
                        GpioCtrlVal &= 0xFE;
                    else
                        GpioCtrlVal |= 0x01;

                    break;

                case 0x01:
                    if ((DirVal & 0x01) == 0x01)
                        GpioCtrlVal &= 0xFD;
                    else
                        GpioCtrlVal |= 0x02;

                    break;

                case 0x02:
                    if ((DirVal & 0x01) == 0x01)
                        GpioCtrlVal &= 0xFB;
                    else
                        GpioCtrlVal |= 0x04;

                    break;

                case 0x03:
                    if ((DirVal & 0x01) == 0x01)
                        GpioCtrlVal &= 0xF7;
                    else
                        GpioCtrlVal |= 0x08;

                    break;

                case 0x04:
                    if ((DirVal & 0x01) == 0x01)
                        GpioCtrlVal &= 0xEF;
                    else
                        GpioCtrlVal |= 0x10;

                    break;

                case 0x05:
                    if ((DirVal & 0x01) == 0x01)
                        GpioCtrlVal &= 0xDF;
                    else
                        GpioCtrlVal |= 0x20;

                    break;

                case 0x06:
                    if ((DirVal & 0x01) == 0x01)
                        GpioCtrlVal &= 0xBF;
                    else
                        GpioCtrlVal |= 0x40;

                    break;

                case 0x07:
                    if ((DirVal & 0x01) == 0x01)
                        GpioCtrlVal &= 0x7F;
                    else
                        GpioCtrlVal |= 0x80;

                    break;

		        default:
                    throw new ArgumentOutOfRangeException();
           }

            // Same group mapping as the first switch, so the write goes back to the byte that was
            // read.
            switch (GpioPad & 0xf0)
            {
                case 0xA0:  // GPIOA ~ GPIOH
                    GpioOffset = 0x004;
                    break;

                case 0xB0:  // GPIOI ~ GPIOP
                    GpioOffset = 0x005;
                    break;

                case 0xC0:  // GPIOQ ~ GPIOX
                    GpioOffset = 0x006;
                    break;

                case 0xD0:  // GPIOY ~ GPIOZ and GPIOAA ~ GPIOAC
                    GpioOffset = 0x007;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Set new GPIO config to register
            Write_AspeedGPIO(GpioOffset, GpioCtrlVal);
        }

        /// <summary>
        /// Works through GpioSetDirection and, for the 0 case only, the data bytes at offsets 0x000
        /// to 0x003, using the same pad code layout as GpioSetDirection.
        /// </summary>
        public static void GpioSetOutputValue(UInt32 GpioPad, UInt32 OutputVal)
        {
            UInt16 GpioOffset = 0;   // GPIO offset address relative to GPIO Base
            UInt32 GpioCtrlVal = 0;  // GPIO config register value

            // With bit 0 set, the only change is GpioSetDirection with 1, which clears the pad's
            // bit in the offset 0x004 to 0x007 byte; the data byte is not written.
            if ((OutputVal & 0x001) == 0x001)
            {
                GpioSetDirection(GpioPad, 0x1);
            }
            else
            {
                // With bit 0 clear, the pad's bit is first set in the offset 0x004 to 0x007 byte
                // and then cleared in the matching data byte; for GpioPad 0xA2 that is bit 2 of
                // offset 0x002... of offset 0x004, then bit 2 of offset 0x000.
                GpioSetDirection(GpioPad, 0x0);

                switch (GpioPad & 0xf0)
                {
                    case 0xA0:  // GPIOA ~ GPIOH
                        GpioOffset = 0x000;
                        break;

                    case 0xB0:  // GPIOI ~ GPIOP
                        GpioOffset = 0x001;
                        break;

                    case 0xC0:  // GPIOQ ~ GPIOX
                        GpioOffset = 0x002;
                        break;

                    case 0xD0:  // GPIOY ~ GPIOZ and GPIOAA ~ GPIOAC
                        GpioOffset = 0x003;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Read GPIO Config Register before update
                GpioCtrlVal = Read_AspeedGPIO(GpioOffset);

                switch (GpioPad & 0x0f)
                {
                    case 0x00:
                        GpioCtrlVal &= 0xFE;

                        break;

                    case 0x01:
                        GpioCtrlVal &= 0xFD;

                        break;

                    case 0x02:
                        GpioCtrlVal &= 0xFB;

                        break;

                    case 0x03:
                        GpioCtrlVal &= 0xF7;

                        break;

                    case 0x04:
                        GpioCtrlVal &= 0xEF;

                        break;

                    case 0x05:
                        GpioCtrlVal &= 0xDF;

                        break;

                    case 0x06:
                        GpioCtrlVal &= 0xBF;

                        break;

                    case 0x07:
                        GpioCtrlVal &= 0x7F;

                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                switch (GpioPad & 0xf0)
                {
                    case 0xA0:  // GPIOA ~ GPIOH
                        GpioOffset = 0x000;
                        break;

                    case 0xB0:  // GPIOI ~ GPIOP
                        GpioOffset = 0x001;
                        break;

                    case 0xC0:  // GPIOQ ~ GPIOX
                        GpioOffset = 0x002;
                        break;

                    case 0xD0:  // GPIOY ~ GPIOZ and GPIOAA ~ GPIOAC
                        GpioOffset = 0x003;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
                Write_AspeedGPIO(GpioOffset, GpioCtrlVal);
            }
        }

        /// <summary>
        /// Clears the pad's bit in the offset 0x004 to 0x007 byte through GpioSetDirection before
        /// reading, so each call writes that byte as well; for GpioPad 0xC5 it then reads offset
        /// 0x002 and returns bit 5 as 0 or 1.
        /// </summary>
        public static void GpioGetInputValue(UInt32 GpioPad, out UInt32 InputVal)
        {
            UInt16 GpioOffset = 0;   // GPIO offset address relative to GPIO Base
            UInt32 GpioCtrlVal = 0;  // GPIO config register value
            GpioSetDirection(GpioPad, 0x1);

            switch (GpioPad & 0xf0)
            {
                case 0xA0:  // GPIOA ~ GPIOH
                    GpioOffset = 0x000;
                    break;

                case 0xB0:  // GPIOI ~ GPIOP
                    GpioOffset = 0x001;
                    break;

                case 0xC0:  // GPIOQ ~ GPIOX
                    GpioOffset = 0x002;
                    break;

                case 0xD0:  // GPIOY ~ GPIOZ and GPIOAA ~ GPIOAC
                    GpioOffset = 0x003;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
            GpioCtrlVal = Read_AspeedGPIO(GpioOffset);
            // The low nibble is already known to be 0 to 7 here, since GpioSetDirection throws for
            // anything larger.
            InputVal = (GpioCtrlVal >> (UInt16) (GpioPad & 0x0f)) & 0x1;
        }

        // Aspeed WDT
        public static bool _EnableWDT(int val, int unit)
        {
            // val counts seconds, or minutes when unit is 1; the counter is written at a million
            // ticks per second.
            uint uiVal=0;

            // A zero timeout writes 0 to offset 0x0C and returns at once, without touching the
            // counter or 0x18.
            if (val == 0)
            {
                uiVal = 0;
                lpc_write(AST2500_WDT_BASE + 0x0c, uiVal, 2);
                return true;
            }
            
            // Convert second to internal counter setting (e.g, x 1,000,000)
            long lTicks = (long)val * 1000000;
            
            // Input time unit Sec/Min
            if (unit == 1)      // Minute
                lTicks = lTicks*60;
            // The counter at 0x04 holds 32 bits, so a longer timeout is refused.
            if (lTicks > uint.MaxValue)
                return false;
            // The check above bounds this cast: 4294 seconds (4,294,000,000 ticks) is the largest
            // accepted, and in minutes 71 passes (4,260,000,000) while 72 (4,320,000,000) returns
            // false.
            uiVal = (uint)lTicks;
            // Setup internal WDT counter for TIMEOUT
            lpc_write(AST2500_WDT_BASE + 0x04, uiVal ,2);
            //Aspeed write magic 0x4755
            uiVal=(0x4755);
            // _KickWDT repeats this same write.
            lpc_write(AST2500_WDT_BASE + 0x08, uiVal ,2);

            // Three read-modify-writes of offset 0x18 follow in a fixed order: the first two
            // replace the top byte with 0x5A and then 0x8A, keeping bits 0 to 23, and the third
            // sets bits 0 to 15.
            uiVal=lpc_read(AST2500_WDT_BASE + 0x18, 2);
            uiVal&=0xFFFFFF;
            uiVal|=0x5A000000;
            lpc_write(AST2500_WDT_BASE + 0x18, uiVal ,2);

            uiVal=lpc_read(AST2500_WDT_BASE + 0x18, 2);
            uiVal&=0xFFFFFF;
            uiVal|=0x8a000000;
            lpc_write(AST2500_WDT_BASE + 0x18, uiVal ,2);

            uiVal=lpc_read(AST2500_WDT_BASE + 0x18, 2);
            uiVal|=0xFFFF;
            lpc_write(AST2500_WDT_BASE + 0x18, uiVal ,2);

            //enable and select RESET_SOC_WDT
            uiVal=lpc_read(AST2500_WDT_BASE + 0x0c, 2);
            // Sets bits 0 and 3 and leaves every other bit of offset 0x0C as read.
            uiVal|=0x0009;
            lpc_write(AST2500_WDT_BASE + 0x0c, uiVal ,2);

            // Returns true on every path but a too-long timeout, because the port writes report no
            // failure.
            return true;
        }

        //Read counter value, unit: Sec/Min
        public static short _ReadWDT(int unit)
        {
            // Reads offset 0x00 and uses the same million ticks per second as _EnableWDT; the
            // divisions truncate, so 90,500,000 ticks give 90 seconds or 1 minute.
            uint val =lpc_read(AST2500_WDT_BASE , 2);
            // Convert reload setting to second
            val = val / 1000000;
            if (unit == 1)      // unit : Minute
                val = val / 60;
            // The largest 32-bit value divided by a million is 4294, which fits in a short, so the
            // cast cannot overflow.
            return (short)val;
        }

        //kick WDT
        public static void _KickWDT()
        {
            // Writes only the 0x4755 value to offset 0x08 and reads nothing back.
            uint uiVal = (0x4755);
            lpc_write(AST2500_WDT_BASE + 0x08, uiVal, 2);
        }

        //Write/Read Ini setting
        public static void IniWriteValue(string Section, string Key, string Value)
        {
            // Section, key and value go straight to the Win32 wrapper with IniPath as the file.
            Win32.WritePrivateProfileString(Section, Key, Value, IniPath);
        }

        public static string IniReadValue(string Section, string Key)
        {
            // The buffer holds up to 255 characters, and an empty string is passed as the default
            // value.
            StringBuilder temp = new StringBuilder(255);
            Win32.GetPrivateProfileString(Section, Key, "", temp, 255, IniPath);
            return temp.ToString();
        }

        public static void LogInfo(string LogStr)
        {
            Log.Info(LogStr);
        }

        public static void LogError(string LogStr)
        {
            // Errors also go to the debugger output through Debug.WriteLine, which the info and
            // debug helpers do not do.
            Debug.WriteLine(LogStr);
            Log.Error(LogStr);
        }

        public static void LogDebug(string LogStr)
        {
            Log.Debug(LogStr);
        }
    }
}
