/*
 * Exercises the MideroHwAccCtrl static API end to end: loading and unloading the driver, GPIO
 * register access, pad direction, output and input, the watchdog countdown, INI settings and log
 * wrappers. A static memory appender captures the library's log4net output so tests can check
 * exact messages. xUnit creates a fresh instance for each test, so the constructor loads the
 * driver before every one. All tests share one chip state and one static IniPath, so each test
 * writes the registers or path it checks before asserting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using NMideroHwAccCtrl;
using Xunit;

// The chip and the library's port sequences are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MideroHwAccCtrlTests
{
    /// <summary>
    /// Created once, on first use of the class, and then shared by every test, so tests that check
    /// log messages clear it first.
    /// </summary>
    private static readonly MemoryAppender Appender = ConfigureLog();

    private static MemoryAppender ConfigureLog()
    {
        var appender = new MemoryAppender();
        // The appender is attached to the repository of the library's assembly, so it catches
        // events from the library's loggers.
        BasicConfigurator.Configure(LogManager.GetRepository(typeof(MideroHwAccCtrl).Assembly), appender);
        return appender;
    }

    public MideroHwAccCtrlTests()
    {
        Assert.True(MideroHwAccCtrl.MideroHwCtrl_Load());
    }

    /// <summary>
    /// A message counts only when both its level and its rendered text match exactly.
    /// </summary>
    private static bool Logged(Level level, string message) =>
        Appender.GetEvents().Any(e => e.Level == level && e.RenderedMessage == message);

    [Fact]
    public void LoadAndUnloadDriver()
    {
        Appender.Clear();
        Assert.True(MideroHwAccCtrl.MideroHwCtrl_Load());
        Assert.True(Logged(Level.Info, "MideroHwCtrl_Load OK."));

        MideroHwAccCtrl.MideroHwCtrl_UnLoad();
        Assert.True(Logged(Level.Info, "Release Driver."));
        // Once the driver is released, a register read returns all ones.
        Assert.Equal(0xFFFFFFFFu, MideroHwAccCtrl.Read_AspeedGPIO(0x000));

        Assert.True(MideroHwAccCtrl.MideroHwCtrl_Load());
        MideroHwAccCtrl.Write_AspeedGPIO(0x000, 0x00);
        Assert.Equal(0x00u, MideroHwAccCtrl.Read_AspeedGPIO(0x000) & 0xFF);
    }

    [Fact]
    public void WriteAndReadGpioRegister()
    {
        MideroHwAccCtrl.Write_AspeedGPIO(0x004, 0xFFFFFFFF);
        MideroHwAccCtrl.Write_AspeedGPIO(0x005, 0x5A);
        // The byte written at 0x005 shows in bits 8–15 of the 32-bit read at 0x004, and the other
        // bytes keep their 0xFF.
        Assert.Equal(0xFFFF5AFFu, MideroHwAccCtrl.Read_AspeedGPIO(0x004));
        Assert.Equal(0x5Au, MideroHwAccCtrl.Read_AspeedGPIO(0x005) & 0xFF);
    }

    [Fact]
    public void SetPadDirection()
    {
        MideroHwAccCtrl.Write_AspeedGPIO(0x005, 0xA5);
        // Pad 0xB3 maps to bit 3 of byte 0x005: direction 0 sets that bit, so 0xA5 becomes 0xAD,
        // and direction 1 clears it again.
        MideroHwAccCtrl.GpioSetDirection(0xB3, 0);
        Assert.Equal(0xADu, MideroHwAccCtrl.Read_AspeedGPIO(0x005) & 0xFF);
        MideroHwAccCtrl.GpioSetDirection(0xB3, 1);
        Assert.Equal(0xA5u, MideroHwAccCtrl.Read_AspeedGPIO(0x005) & 0xFF);
    }

    [Fact]
    public void SetPadOutput()
    {
        MideroHwAccCtrl.Write_AspeedGPIO(0x005, 0x00);
        MideroHwAccCtrl.Write_AspeedGPIO(0x001, 0xFF);
        // Output 0 sets bit 3 of byte 0x005 (0x00 becomes 0x08) and clears bit 3 of byte 0x001
        // (0xFF becomes 0xF7).
        MideroHwAccCtrl.GpioSetOutputValue(0xB3, 0);
        Assert.Equal(0x08u, MideroHwAccCtrl.Read_AspeedGPIO(0x005) & 0xFF);
        Assert.Equal(0xF7u, MideroHwAccCtrl.Read_AspeedGPIO(0x001) & 0xFF);

        // Output 1 only clears the bit in byte 0x005 and leaves byte 0x001 at 0xF7.
        MideroHwAccCtrl.GpioSetOutputValue(0xB3, 1);
        Assert.Equal(0x00u, MideroHwAccCtrl.Read_AspeedGPIO(0x005) & 0xFF);
        Assert.Equal(0xF7u, MideroHwAccCtrl.Read_AspeedGPIO(0x001) & 0xFF);
    }

    [Fact]
    public void ReadPadInput()
    {
        MideroHwAccCtrl.Write_AspeedGPIO(0x001, 0x08);
        // Input comes from byte 0x001. With 0x08 there, bit 3 (pad 0xB3) reads 1 and bit 2 (pad
        // 0xB2) reads 0.
        MideroHwAccCtrl.GpioGetInputValue(0xB3, out uint high);
        MideroHwAccCtrl.GpioGetInputValue(0xB2, out uint low);
        Assert.Equal(1u, high);
        Assert.Equal(0u, low);
    }

    [Fact]
    public void EnableWatchdogAndReadIt()
    {
        Assert.True(MideroHwAccCtrl._EnableWDT(5, 0));
        // Unit 0 counts in seconds. The range allows one tick to pass between enabling and
        // reading.
        Assert.InRange(MideroHwAccCtrl._ReadWDT(0), 4, 5);

        Assert.True(MideroHwAccCtrl._EnableWDT(2, 1));
        Assert.InRange(MideroHwAccCtrl._ReadWDT(1), 1, 2);
        // With unit 1 the count is in minutes: reading with unit 0 shows the same 2 minutes as 120
        // seconds.
        Assert.InRange(MideroHwAccCtrl._ReadWDT(0), 119, 120);

        // 72 minutes needs more ticks than the 32-bit counter holds.
        Assert.False(MideroHwAccCtrl._EnableWDT(72, 1));
        // The rejected call leaves the 2-minute countdown running.
        Assert.InRange(MideroHwAccCtrl._ReadWDT(0), 118, 120);
    }

    [Fact]
    public void KickWatchdog()
    {
        MideroHwAccCtrl._EnableWDT(3, 0);
        Thread.Sleep(1100);
        // After 1.1 s, the 3-second count has fallen to at most 1.
        Assert.True(MideroHwAccCtrl._ReadWDT(0) <= 1);
        MideroHwAccCtrl._KickWDT();
        // Kicking reloads the count from the enabled 3 seconds, so it is back at 2 or more.
        Assert.True(MideroHwAccCtrl._ReadWDT(0) >= 2);
    }

    [Fact]
    public void DisableWatchdog()
    {
        MideroHwAccCtrl._EnableWDT(5, 0);
        // A timeout of 0 stops the countdown, so the count stays the same one second later.
        Assert.True(MideroHwAccCtrl._EnableWDT(0, 0));
        short first = MideroHwAccCtrl._ReadWDT(0);
        Thread.Sleep(1000);
        Assert.Equal(first, MideroHwAccCtrl._ReadWDT(0));
    }

    [Fact]
    public void WriteAndReadIniSettings()
    {
        // Each INI test uses a unique temp file and deletes it in finally, so no file is left
        // over.
        MideroHwAccCtrl.IniPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
        try
        {
            MideroHwAccCtrl.IniWriteValue("Board", "Name", "Midero");
            MideroHwAccCtrl.IniWriteValue("Watchdog", "Seconds", "30");
            Assert.Equal("Midero", MideroHwAccCtrl.IniReadValue("Board", "Name"));
            Assert.Equal("30", MideroHwAccCtrl.IniReadValue("Watchdog", "Seconds"));
            // A key that was never written reads back as an empty string.
            Assert.Equal("", MideroHwAccCtrl.IniReadValue("Board", "Missing"));
        }
        finally
        {
            File.Delete(MideroHwAccCtrl.IniPath);
        }
    }

    [Fact]
    public void LogAtEachLevel()
    {
        Appender.Clear();
        MideroHwAccCtrl.LogInfo("info line");
        MideroHwAccCtrl.LogError("error line");
        MideroHwAccCtrl.LogDebug("debug line");
        Assert.True(Logged(Level.Info, "info line"));
        Assert.True(Logged(Level.Error, "error line"));
        Assert.True(Logged(Level.Debug, "debug line"));
    }

    [Fact]
    public void BadPadThrowsAndLeavesRegisterAsItWas()
    {
        MideroHwAccCtrl.Write_AspeedGPIO(0x004, 0xFFFFFFFF);
        MideroHwAccCtrl.Write_AspeedGPIO(0x005, 0x12);
        // Both pads are rejected before any write, so the bytes set just above are unchanged.
        Assert.Throws<ArgumentOutOfRangeException>(() => MideroHwAccCtrl.GpioSetDirection(0xE3, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => MideroHwAccCtrl.GpioSetDirection(0xB8, 0));
        Assert.Equal(0xFFFF12FFu, MideroHwAccCtrl.Read_AspeedGPIO(0x004));
    }

    [Fact]
    public void LongIniValueReadsBackTruncated()
    {
        MideroHwAccCtrl.IniPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
        // The value cycles a–z over 300 characters, so a cut-off value can't match by chance.
        string value = string.Concat(Enumerable.Range(0, 300).Select(i => (char)('a' + i % 26)));
        try
        {
            MideroHwAccCtrl.IniWriteValue("Board", "Long", value);
            // Reads return at most the first 254 characters of a stored value.
            Assert.Equal(value.Substring(0, 254), MideroHwAccCtrl.IniReadValue("Board", "Long"));
        }
        finally
        {
            File.Delete(MideroHwAccCtrl.IniPath);
        }
    }
}
