/*
 * Runs a fixed firmware update against a hard-coded map of eight PAGE_SIZE pages starting at
 * 0x08010000. It loads that map into USBHID, starts the state-check thread and waits for bOpened.
 * It then runs, in order: serial read, DFU check, LCD output, erase, install, verify, mark and
 * reset. Each step goes through Step, which prints the step and folds its result into ok, and ok
 * sets the exit code.
 */
using System;
using System.Threading;
using MyHidUsb;

/// <summary>
/// Updates the firmware of the stand-in device from an app file, the way a firmware tool does,
/// and prints each step's result. Exits 0 when every step returned true, else 1.
/// </summary>
static unsafe class Program
{
    class Inline : SynchronizationContext
    {
        /// <summary>
        /// Runs each posted callback at once on the posting thread instead of queueing it, so a
        /// progress percentage prints during the call that reports it.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) { d(state); }
    }

    static bool ok = true;

    static bool Step(string name, bool result)
    {
        Console.WriteLine("{0}: {1}", name, result);
        // The &= operator evaluates both sides, so after one failed step ok stays false even if
        // later steps succeed.
        ok &= result;
        return result;
    }

    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("usage: dotnet run --project example -- FILE");
            return 1;
        }
        var info = new DeviceInfo.Info
        {
            name = "stand-in", usb_vid = USBHidCore.VID, usb_pid = USBHidCore.PID,
            romBaseAddr = 0x08000000, appStartAddr = 0x08010000, dfuCoreAddr = 0x08008000,
            appPagesSum = 8, appAreaSize = 8 * USBHidCore.PAGE_SIZE, pageSize = new UInt32[8],
            picPagesSum = 0, picPageSize = new UInt32[0],
        };
        for (int i = 0; i < info.pageSize.Length; i++)
        {
            info.pageSize[i] = USBHidCore.PAGE_SIZE;
        }

        var usb = new USBHID();
        usb.loadDeviceInfo(ref info);
        usb.Init(usb.usb_vid, usb.usb_pid);
        usb.m_Context = new Inline();
        usb.spCbk = percent => Console.Write("{0}% ", percent);
        usb.openStateCheckThread();
        // Polls up to 100 times at 20 ms, about two seconds, for the state-check thread to open
        // the device. If it never opens, the open step fails and every later step is skipped.
        for (int i = 0; i < 100 && !usb.bOpened; i++)
        {
            Thread.Sleep(20);
        }
        if (Step("open", usb.bOpened))
        {
            char* serial = stackalloc char[64];
            // The 64 chars are 128 bytes, the size passed here, and new string(char*) reads only
            // up to the first NUL.
            if (Step("serial number", usb.GetSerialNumString(serial, 128)))
            {
                Console.WriteLine("  {0}", new string(serial));
            }
            Step("in DFU", usb.isInDFU());
            Step("LCD clear", usb.lcdClear());
            Step("LCD line", usb.lcdShowLine("updating"));
            Step("erase app area", usb.apEraseAppArea());
            Step("install " + args[0], usb.apInstallApp(args[0]));
            Step("verify " + args[0], usb.apVerifyApp(args[0]));
            Step("mark verified", usb.apMarkVerifyOK());
            Step("reset", usb.mcuRst());
        }
        // Runs on both paths, including when the device never opened.
        usb.closeStateCheckThread();
        return ok ? 0 : 1;
    }
}
