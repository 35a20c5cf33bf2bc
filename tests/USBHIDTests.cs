/*
 * Drives USBHID against the USBHidCore device through each layer: raw packets, run helpers, ISP
 * commands, erase, install and verify, and LCD output. Most tests start with Connect, which gives
 * a fresh opened USBHID whose map has three app pages at App and two picture pages at Pic, each
 * PAGE_SIZE long. Fill and Flash write and read flash with their asserts built in, Screen captures
 * console output, and Until polls the monitor thread's state. Progress is gathered through an
 * inline SynchronizationContext, so each list is complete when the call under test returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MyHidUsb;
using Xunit;

// The stand-in device prints its screen to standard output, which the LCD tests capture.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class USBHIDTests
{
    /// <summary>
    /// Pic lies well past the three app pages, so picture tests and app tests never touch the same
    /// bytes.
    /// </summary>
    const UInt32 App = 0x08010000, Core = 0x08008000, Pic = 0x08100000, Page = USBHidCore.PAGE_SIZE;

    class Inline : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) { d(state); }
    }

    /// <summary>
    /// With 2048-byte pages, appAreaSize is 6144 and the picture area covers Pic to Pic + 4096.
    /// </summary>
    static DeviceInfo.Info Info()
    {
        return new DeviceInfo.Info
        {
            name = "stand-in", usb_vid = USBHidCore.VID, usb_pid = USBHidCore.PID,
            romBaseAddr = 0x08000000, appStartAddr = App, dfuCoreAddr = Core,
            appPagesSum = 3, appAreaSize = 3 * Page, pageSize = new UInt32[] { Page, Page, Page },
            picPagesSum = 2, pic_base_addr = Pic, picPageSize = new UInt32[] { Page, Page },
        };
    }

    /// <summary>
    /// Without a progress list, no context or callback is set, which these tests use when progress
    /// does not matter.
    /// </summary>
    static USBHID Connect(List<int> progress = null)
    {
        var h = new USBHID();
        var info = Info();
        h.loadDeviceInfo(ref info);
        h.Init(h.usb_vid, h.usb_pid);
        Assert.True(h.Open());
        if (progress != null)
        {
            h.m_Context = new Inline();
            h.spCbk = s => progress.Add((int)s);
        }
        return h;
    }

    /// <summary>
    /// A fixed seed gives the same bytes on every run, so failures repeat.
    /// </summary>
    static byte[] Bytes(int n, int seed)
    {
        var b = new byte[n];
        new Random(seed).NextBytes(b);
        return b;
    }

    static byte[] Flash(USBHID h, UInt32 addr, int n)
    {
        var b = new byte[n];
        Assert.True(h.ispReadHuge(addr, b, (UInt32)n));
        return b;
    }

    /// <summary>
    /// Writes only between unlock and lock, and relocks afterwards, so each test leaves the device
    /// locked.
    /// </summary>
    static void Fill(USBHID h, UInt32 addr, byte[] data)
    {
        Assert.True(h.ispUnLock());
        Assert.True(h.ispWriteHuge(addr, data, (UInt32)data.Length));
        Assert.True(h.ispLock());
    }

    /// <summary>
    /// Console.Out is put back in finally even if act throws, and \r is stripped so the expected
    /// text uses \n on any platform.
    /// </summary>
    static string Screen(Action act)
    {
        var old = Console.Out;
        var w = new StringWriter();
        Console.SetOut(w);
        try { act(); } finally { Console.SetOut(old); }
        return w.ToString().Replace("\r", "");
    }

    /// <summary>
    /// Waits up to 300 × 10 ms, about three seconds, then asserts once more, so a timeout fails the
    /// test instead of hanging it.
    /// </summary>
    static void Until(Func<bool> done)
    {
        for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(10);
        Assert.True(done());
    }

    [Fact]
    public void ConnectsByVidAndPid()
    {
        var h = new USBHID();
        // A PID other than the device's makes both isExist and Open false.
        h.Init(USBHidCore.VID, 0x1234);
        Assert.False(h.isExist());
        Assert.False(h.Open());

        h.Init(USBHidCore.VID, USBHidCore.PID);
        Assert.True(h.isExist());
        Assert.Equal(USBHidCore.VID, h.getUSBVid());
        Assert.Equal(USBHidCore.PID, h.getUSBPid());
        Assert.True(h.Open());
        // Thirty-two chars are 64 bytes, enough for the ten-char serial plus its NUL (22 bytes).
        char* serial = stackalloc char[32];
        Assert.True(h.GetSerialNumString(serial, 64));
        Assert.Equal(USBHidCore.SERIAL, new string(serial));
        Assert.True(h.Close());
        Assert.False(h.GetSerialNumString(serial, 64));
    }

    [Fact]
    public void CommandsReadRepliesDirectly()
    {
        var h = Connect();
        USBPac pac;
        // SendPac and ReadPac both report the 64 bytes moved.
        Transef.usb_encodeUsbPac(&pac, (byte)HidCmd.CMD_INFU_STATE, null, 0, true);
        Assert.Equal(sizeof(USBPac), h.SendPac(&pac));
        Assert.Equal(sizeof(USBPac), h.ReadPac(ref pac, 1000));
        Assert.True(Transef.usb_decodeUsbPac(ref pac));
        Assert.Equal((byte)HidCmd.HID_CMD_CONFIRM_Y, pac.pac.command);

        Assert.True(h.run((byte)HidCmd.CMD_INFU_STATE, null, 0, 1000));
        var data = Bytes(100, 2);
        Fill(h, App, data);
        // The parameters are a 4-byte address followed by a length. CMD_ISP_READ takes a one-byte
        // length (5 bytes in all) and CMD_ISP_READ_MORE a 16-bit length (6 bytes in all).
        byte* para = stackalloc byte[6];
        *(UInt32*)para = App;
        para[4] = 30;
        byte[] got = new byte[100];
        fixed (byte* g = got)
        {
            Assert.True(h.runR((byte)HidCmd.CMD_ISP_READ, g, 30, para, 5, 1000));
            Assert.Equal(data.Take(30), got.Take(30));
            *(UInt16*)(para + 4) = 100;
            // A 100-byte READ_MORE reply arrives as several packets, and runRM joins them into g.
            Assert.True(h.runRM((byte)HidCmd.CMD_ISP_READ_MORE, g, 100, para, 6, 1000));
            // The device sends 40 bytes of the 100 asked for.
            *(UInt16*)(para + 4) = 40;
            // After this shorter request only one 40-byte packet comes back against the 100
            // expected, so runRM times out after 300 ms. Those 40 bytes equal what is already in
            // got, so the final check still holds.
            Assert.False(h.runRM((byte)HidCmd.CMD_ISP_READ_MORE, g, 100, para, 6, 300));
        }
        Assert.Equal(data, got);
    }

    [Fact]
    public void ReplyOf100BytesComesInThree40BytePacketsAndIsFullyTaken()
    {
        var h = Connect();
        byte* para = stackalloc byte[6];
        *(UInt32*)para = App;
        *(UInt16*)(para + 4) = 100;
        USBPac pac;
        Transef.usb_encodeUsbPac(&pac, (byte)HidCmd.CMD_ISP_READ_MORE, para, 6, true);
        Assert.Equal(sizeof(USBPac), h.SendPac(&pac));
        // Keeps reading until ReadPac times out after 200 ms and returns less than 64, collecting
        // each packet's data length.
        var lengths = new List<int>();
        while (h.ReadPac(&pac, 200) == sizeof(USBPac)) lengths.Add(pac.pac.length);
        Assert.Equal(new[] { 40, 40, 20 }, lengths);

        byte[] got = new byte[100];
        fixed (byte* g = got)
            Assert.True(h.runRM((byte)HidCmd.CMD_ISP_READ_MORE, g, 100, para, 6, 1000));
        // Zero here shows runRM took all three packets and left none queued.
        Assert.Equal(0, h.ReadPac(&pac, 200));
    }

    [Fact]
    public void ConfirmNMakesRunFalse()
    {
        var h = Connect();
        // 0x1B is below 0x1C but is no command the device knows, so it answers HID_CMD_CONFIRM_N.
        // run must give false both when reading directly and when the monitor thread queues
        // replies.
        Assert.False(h.run(0x1B, null, 0, 1000));
        h.openStateCheckThread();
        Until(() => h.bOpened);
        Assert.False(h.run(0x1B, null, 0, 1000));
        h.closeStateCheckThread();
    }

    [Fact]
    public void TransefRejectsADamagedPacket()
    {
        USBPac pac;
        byte* para = stackalloc byte[3];
        para[0] = 1; para[1] = 2; para[2] = 3;
        Transef.usb_encodeUsbPac(&pac, (byte)HidCmd.CMD_ISP_WRITE, para, 3, false);
        // 64 = mark 1 + command 1 + length 1 + data 59 + needAck 1 + checksum 1.
        Assert.Equal(64, sizeof(USBPac));
        Assert.True(Transef.usb_decodeUsbPac(&pac));
        Assert.Equal(3, (&pac.pac.buf.FixedElementField)[2]);
        // Flipping one data bit changes the byte sum, so the stored checksum no longer matches.
        USBPac bad = pac;
        (&bad.pac.buf.FixedElementField)[1] ^= 0x10;
        Assert.False(Transef.usb_decodeUsbPac(ref bad));
        bad = pac;
        // The checksum is kept in step, so only the mark is wrong.
        bad.checksum -= bad.mark;
        bad.mark = 0;
        Assert.False(Transef.usb_decodeUsbPac(&bad));
    }

    [Fact]
    public void BackgroundMonitorOpensQueuesAndFollowsTheDevice()
    {
        var h = new USBHID();
        var seen = new List<byte>();
        // Runs on the monitor thread, so the list is locked on both sides.
        h.usb_rev_cb = (ref USBPac p) => { lock (seen) seen.Add(p.pac.command); };
        h.Init(USBHidCore.VID, USBHidCore.PID);
        h.openStateCheckThread();
        Until(() => h.bOpened);

        Assert.True(h.isInDFU());
        Fill(h, App, new byte[] { 0xAB, 0xCD });
        var two = new byte[2];
        Assert.True(h.ispRead(App, two, 2));
        Assert.Equal(new byte[] { 0xAB, 0xCD }, two);
        lock (seen) Assert.Contains((byte)HidCmd.CMD_ISP_READ, seen);

        // A reply queued before timestart is not taken; with timestart 0 it is.
        USBPac pac;
        // This reply reaches the reader's queue during the sleep below, before either read starts.
        Transef.usb_encodeUsbPac(&pac, (byte)HidCmd.CMD_INFU_STATE, null, 0, true);
        Assert.Equal(sizeof(USBPac), h.SendPac(&pac));
        Thread.Sleep(100);
        Assert.Equal(0, h.ReadYesNoAsyn(&pac, 100, Environment.TickCount + 1000));
        Assert.Equal(sizeof(USBPac), h.ReadAsyn(ref pac, (byte)HidCmd.HID_CMD_CONFIRM_Y, 100));

        // New IDs make the device vanish for isExist, so the monitor sees it gone and clears
        // bOpened. Restoring the IDs brings it back and it is reopened.
        h.Init(USBHidCore.VID, 0x1234);
        Until(() => !h.bOpened);
        Assert.False(h.isInDFU());
        h.Init(USBHidCore.VID, USBHidCore.PID);
        Until(() => h.bOpened);
        Assert.True(h.isInDFU());

        // Stopping the monitor also clears bOpened, after which isInDFU is false.
        h.closeStateCheckThread();
        Assert.False(h.bOpened);
        Assert.False(h.isInDFU());
    }

    [Fact]
    public void ReadAsynGivesZeroAtOnceForCommand28OrMore()
    {
        var h = Connect();
        USBPac pac;
        int start = Environment.TickCount;
        // Commands of 0x1C and up are never queued by the reader thread, so ReadAsyn returns 0 at
        // once instead of waiting 3 s. The one-second bound checks that.
        Assert.Equal(0, h.ReadAsyn(&pac, 28, 3000));
        Assert.Equal(0, h.ReadAsyn(ref pac, 0x30, 3000));
        Assert.True(Environment.TickCount - start < 1000);
    }

    [Fact]
    public void IspStateCommands()
    {
        var h = Connect();
        Assert.True(h.isInDFU());
        Assert.True(h.ispUnLock());
        Assert.True(h.ispLock());
        var b = new byte[4];
        // While reading is disabled the device answers reads with HID_CMD_CONFIRM_N, so both read
        // calls fail until ispReadEnable.
        Assert.True(h.ispReadDisable());
        Assert.False(h.ispRead(App, b, 4));
        Assert.False(h.ispReadMore(App, b, 4));
        Assert.True(h.ispReadEnable());
        Assert.True(h.ispRead(App, b, 4));
    }

    [Fact]
    public void RawFlashWriteAndRead()
    {
        var h = Connect();
        var small = Bytes(30, 5);
        var huge = Bytes(9000, 6);
        var got = new byte[9000];
        Assert.True(h.ispUnLock());
        fixed (byte* s = small)
            Assert.True(h.ispWrite(App, s, 30));
        // The byte[] overloads go beside the pointer ones, and this write lands right after the
        // first 30 bytes.
        Assert.True(h.ispWrite(App + 30, small, 30));
        // Only the first 100 bytes of huge are written here, although the buffer is larger.
        fixed (byte* s = huge)
            Assert.True(h.ispWriteHuge(App + 0x1000, s, 100));
        // 9000 bytes span more than four 2048-byte pages, far beyond one packet's 59 data bytes.
        Assert.True(h.ispWriteHuge(App + 0x2000, huge, 9000));
        Assert.True(h.ispLock());

        fixed (byte* g = got)
        {
            Assert.True(h.ispRead(App, g, 30));
            Assert.Equal(small, got.Take(30));
            Assert.True(h.ispReadMore(App + 0x1000, g, 100));
            Assert.Equal(huge.Take(100), got.Take(100));
            Assert.True(h.ispReadHuge(App + 0x2000, g, 9000));
            Assert.Equal(huge, got);
        }
        Assert.True(h.ispRead(App + 30, got, 30));
        Assert.Equal(small, got.Take(30));
        // Reading 60 bytes from App crosses both 30-byte writes.
        Assert.True(h.ispReadMore(App, got, 60));
        Assert.Equal(small.Concat(small), got.Take(60));
        got = new byte[9000];
        Assert.True(h.ispReadHuge(App + 0x2000, got, 9000));
        Assert.Equal(huge, got);
    }

    [Fact]
    public void LoadDeviceInfoSetsTheMapThatEraseUses()
    {
        var h = new USBHID();
        var info = Info();
        // The map is moved up one page and holds one app page, so the erase must clear only App +
        // Page to App + 2 × Page and leave the pages on either side.
        info.appStartAddr = App + Page;
        info.appPagesSum = 1;
        info.appAreaSize = Page;
        h.loadDeviceInfo(ref info);
        Assert.Equal(App + Page, h.appStartAddr);
        h.Init(h.usb_vid, h.usb_pid);
        Assert.True(h.Open());
        Fill(h, App, Bytes(3 * (int)Page, 7));

        Assert.True(h.apEraseAppArea());
        var flash = Flash(h, App, 3 * (int)Page);
        Assert.DoesNotContain(flash.Skip((int)Page).Take((int)Page), b => b != 0xFF);
        Assert.Contains(flash.Take((int)Page), b => b != 0xFF);
        Assert.Contains(flash.Skip(2 * (int)Page), b => b != 0xFF);
    }

    [Fact]
    public void EraseReportsProgressAndClearsPages()
    {
        var progress = new List<int>();
        var h = Connect(progress);
        Fill(h, App, Bytes(4 * (int)Page, 8));
        Fill(h, Pic, Bytes(3 * (int)Page, 9));

        // Erasing two pages from App reports 0, then 50 and 100 after each page, then a final 100.
        // For three pages the values are 100 × 1/3 = 33 and 100 × 2/3 = 66, truncated.
        Assert.True(h.apEraseByUseArea(2 * Page));
        Assert.Equal(new[] { 0, 50, 100, 100 }, progress);
        var flash = Flash(h, App, 4 * (int)Page);
        Assert.DoesNotContain(flash.Take(2 * (int)Page), b => b != 0xFF);
        Assert.Contains(flash.Skip(2 * (int)Page), b => b != 0xFF);

        progress.Clear();
        Assert.True(h.apEraseAppArea());
        Assert.Equal(new[] { 0, 33, 66, 100, 100 }, progress);
        flash = Flash(h, App, 4 * (int)Page);
        Assert.DoesNotContain(flash.Take(3 * (int)Page), b => b != 0xFF);
        // The fourth page lies past the three-page app area, so it keeps its data.
        Assert.Contains(flash.Skip(3 * (int)Page), b => b != 0xFF);

        progress.Clear();
        Assert.True(h.apErasePicArea());
        Assert.Equal(new[] { 0, 50, 100, 100 }, progress);
        Assert.DoesNotContain(Flash(h, Pic, 2 * (int)Page), b => b != 0xFF);

        progress.Clear();
        // An address 5 bytes into the third picture page erases that whole page, which the
        // two-page picture erase left alone. One page gives 0, 100, 100.
        Assert.True(h.apErasePage(Pic + 2 * Page + 5));
        Assert.Equal(new[] { 0, 100, 100 }, progress);
        Assert.DoesNotContain(Flash(h, Pic + 2 * Page, (int)Page), b => b != 0xFF);
    }

    [Fact]
    public void InstallsAndVerifiesAnAppFile()
    {
        var progress = new List<int>();
        var h = Connect(progress);
        string path = Path.GetTempFileName();
        try
        {
            // Makes a 16-byte header plus 2500 data bytes. The expected progress matches 1024-byte
            // steps truncated: 1024 × 100 / 2500 = 40 and 2048 × 100 / 2500 = 81.
            var file = Bytes(16 + 2500, 10);
            File.WriteAllBytes(path, file);
            Assert.True(h.apEraseAppArea());
            progress.Clear();
            Assert.True(h.apInstallApp(path));
            Assert.Equal(new[] { 0, 40, 81, 100, 100 }, progress);
            // Flash must hold the file without its header, each byte mapped through appCode.
            Assert.Equal(file.Skip(16).Select(b => Transef.appCode[b]), Flash(h, App, 2500));
            Assert.True(h.apVerifyApp(path));

            // Flipping one data bit in the file must make verify fail.
            file[16 + 1234] ^= 1;
            File.WriteAllBytes(path, file);
            Assert.False(h.apVerifyApp(path));
        }
        finally
        {
            File.Delete(path);
        }
        // Once the file is deleted, install and verify return false rather than throw.
        Assert.False(h.apInstallApp(path));
        Assert.False(h.apVerifyApp(path));
    }

    [Fact]
    public void InstallsAndVerifiesABuffer()
    {
        var h = Connect();
        var data = Bytes(1500, 11);
        fixed (byte* d = data)
        {
            Assert.True(h.apInstall(App + 0x100, d, 1500));
            Assert.True(h.apVerify(App + 0x100, d, 1500));
            // The same data checked one byte off its start does not match.
            Assert.False(h.apVerify(App + 0x101, d, 1500));
            // Fails before apInstallPic because the picture area has not been written yet.
            Assert.False(h.apVerifyPic(d, 1500));
            Assert.True(h.apInstallPic(d, 1500));
            Assert.True(h.apVerifyPic(d, 1500));
        }
        Assert.Equal(data, Flash(h, Pic, 1500));
    }

    [Fact]
    public void MarksVerifyOK()
    {
        var h = Connect();
        Assert.True(h.apMarkVerifyOK());
        // One written byte of 0xFE is followed by bytes that still read as erased 0xFF.
        Assert.Equal(new byte[] { 0xFE, 0xFF, 0xFF, 0xFF }, Flash(h, App + 0xC00, 4));
    }

    [Fact]
    public void ReadsTheCoreCopyright()
    {
        var h = Connect();
        Fill(h, Core, Encoding.UTF8.GetBytes("Core v1.2\0© 2026 Me\0all rights\0"));
        string copyright = null;
        Assert.True(h.apGetCoreCopyright(ref copyright));
        Assert.Equal("Core v1.2 © 2026 Me all rights", copyright);
    }

    [Fact]
    public void DrawsOnTheLcd()
    {
        var h = Connect();
        string screen = Screen(() =>
        {
            // The device shows x 20 and y 30, the coordinates given here.
            Assert.True(h.lcdDrawText(20, 30, "hello"));
            // Successive lines go to (1, 0) and then (1, 8). Both lcdResetLine and lcdClear send
            // the next line back to (1, 0), and a 60-char line shows as 47 chars.
            Assert.True(h.lcdShowLine("one"));
            Assert.True(h.lcdShowLine("two"));
            h.lcdResetLine();
            Assert.True(h.lcdShowLine("three"));
            Assert.True(h.lcdShowLine("four"));
            Assert.True(h.lcdClear());
            Assert.True(h.lcdShowLine("five"));
            Assert.True(h.lcdShowLine(new string('x', 60)));
        });
        Assert.Equal("LCD (20, 30): hello\nLCD (1, 0): one\nLCD (1, 8): two\nLCD (1, 0): three\n" +
                     "LCD (1, 8): four\nLCD clear\nLCD (1, 0): five\nLCD (1, 8): " + new string('x', 47) + "\n", screen);
    }

    [Fact]
    public void ResetsTheMcu()
    {
        var h = Connect();
        // Reset is confirmed by the device's "device reset" output.
        Assert.Equal("device reset\n", Screen(() => Assert.True(h.mcuRst())));
    }
}
