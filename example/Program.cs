// A caller's part: loads the driver, drives and reads a pad, runs the watchdog, keeps one INI
// setting and unloads the driver, with the library's own log lines on the console.
using System;
using System.IO;
using log4net;
using log4net.Config;
using NMideroHwAccCtrl;

BasicConfigurator.Configure(LogManager.GetRepository(typeof(MideroHwAccCtrl).Assembly));
MideroHwAccCtrl.IniPath = Path.GetFullPath(args.Length > 0 ? args[0] : "example.ini");

if (!MideroHwAccCtrl.MideroHwCtrl_Load())
{
    Console.WriteLine("The port I/O driver could not be loaded.");
    return 1;
}

MideroHwAccCtrl.GpioSetOutputValue(0xB3, 0);
MideroHwAccCtrl.GpioGetInputValue(0xB3, out uint padB3);
MideroHwAccCtrl.GpioGetInputValue(0xB2, out uint padB2);
Console.WriteLine($"Pad 0xB3: {padB3}, pad 0xB2: {padB2}");
Console.WriteLine($"GPIO 0x000: 0x{MideroHwAccCtrl.Read_AspeedGPIO(0x000):X8}, 0x004: 0x{MideroHwAccCtrl.Read_AspeedGPIO(0x004):X8}");

MideroHwAccCtrl._EnableWDT(5, 0);
Console.WriteLine($"Watchdog: {MideroHwAccCtrl._ReadWDT(0)} s left");
MideroHwAccCtrl._KickWDT();
MideroHwAccCtrl._EnableWDT(0, 0);

MideroHwAccCtrl.IniWriteValue("Example", "LastRun", DateTime.Now.ToString("s"));
Console.WriteLine($"INI {MideroHwAccCtrl.IniPath}: LastRun = {MideroHwAccCtrl.IniReadValue("Example", "LastRun")}");

MideroHwAccCtrl.MideroHwCtrl_UnLoad();
return 0;
