/*
 * Drives a HID device through USBHidCore with a small command protocol. run, runR and runRM encode
 * one packet with Transef, send it, and wait for the answer either by reading the device directly
 * or, once the state-check thread is active, by polling a shared receive queue.
 * openStateCheckThread starts a loop that opens the device when it appears and starts a reader
 * thread, which decodes incoming packets into a mutex-guarded queue of up to 2048 unmanaged
 * copies; the loop closes both when the device disappears. The isp* methods build little-endian
 * address and size parameter blocks on top of those calls and split large transfers into 40-byte
 * writes and 4000-byte reads. The ap* methods erase, write and compare whole regions page by page
 * or in 1024-byte blocks, and post progress values from 0 to 100 to spCbk through m_Context when
 * it is set.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;
using System.Windows.Threading;
using System.IO;
using System.Windows;

namespace MyHidUsb
{
    public partial class USBHID
    {
        /// <summary>
        /// Signature of usb_rev_cb, which is called on the reader thread with each decoded packet
        /// after it has been queued; the reference points at the reader's own local packet, which
        /// the next read overwrites.
        /// </summary>
        public delegate void OnUsbRev(ref USBPac pac);

        #region extern variables
        /// <summary>
        /// Every device call in this class (presence check, open, close, read, write, serial
        /// number) goes through this one object.
        /// </summary>
        private USBHidCore usb = new USBHidCore();
        public string copyright;
        public string devName;
        public GUID guid;
        public UInt16 usb_vid;
        public UInt16 usb_pid;
        /// <summary>
        /// Default addresses, replaced by loadDeviceInfo; the constructor assigns the same three
        /// values again.
        /// </summary>
        public UInt32 romBaseAddr = 0x08000000;
        public UInt32 appStartAddr = 0x08010000;
        public UInt32 dfuCoreAddr = 0x08008000;
        public UInt32 markAddr;
        public UInt32 uqidAddr;
        /// <summary>
        /// Used in this class only as an on/off switch: when it is zero, apEraseAppArea and
        /// apEraseByUseArea erase nothing and just post progress 0 and 100.
        /// </summary>
        public UInt32 appAreaSize = 0;
        /// <summary>
        /// Number of pageSize entries used for the application area; loadDeviceInfo copies that
        /// many sizes, and apEraseAppArea erases that many pages starting at appStartAddr.
        /// </summary>
        public UInt32 appPagesSum;
        public byte minVersion;
        public UInt32 picPagesSum;
        public UInt32 pic_base_addr;
        public UInt32 usr_obj_addr;

        /// <summary>
        /// Per-page sizes in bytes, indexed from the first page at appStartAddr. The erase loops
        /// advance the address by pageSize[i] after erasing page i, so with sizes 0x800 and 0x800,
        /// pages are erased at appStartAddr and at appStartAddr+0x800.
        /// </summary>
        public UInt32[] pageSize = new UInt32[0x5000];
        /// <summary>
        /// Same role as pageSize for the region at pic_base_addr, with picPagesSum entries used.
        /// </summary>
        public UInt32[] picPageSize = new UInt32[1024];

        /// <summary>
        /// Progress callback. Each ap* method posts it through m_Context with an int percentage, 0
        /// at the start and 100 at the end, so it runs on the context's thread and not on the
        /// worker.
        /// </summary>
        public SendOrPostCallback spCbk;
        /// <summary>
        /// When this is null, every progress post is skipped and the ap* methods run without
        /// reporting.
        /// </summary>
        public SynchronizationContext m_Context;
        /// <summary>
        /// Written by the state thread when it opens or closes the device; the reader thread reads
        /// the device only while this is true.
        /// </summary>
        public bool bOpened = false;
        #endregion

        #region intern variables
        /// <summary>
        /// Row counter for lcdShowLine, which draws row n at y = n*8; lcdClear and lcdResetLine set
        /// it back to 0.
        /// </summary>
        private UInt16 line;

        /****************************support asyn of data transmit****************************/
        // 1, store queue
        // 2, async read process
        /*****************************************************************************************/
        USBPacTime[] usb_read_buf = new USBPacTime[2048];
        /// <summary>
        /// Count of filled slots at the front of usb_read_buf. Slots 0 to buf_num-1 hold allocated
        /// packets in arrival order, and every later slot holds null.
        /// </summary>
        int buf_num = 0;
        /// <summary>
        /// Guards usb_read_buf and buf_num between the reader thread, which pushes, and caller
        /// threads, which pop, delete or clear.
        /// </summary>
        Mutex mutex = new Mutex();

        /// <summary>
        /// Frees every queued unmanaged packet and empties the queue. It scans all 2048 slots, not
        /// just the first buf_num, and frees each non-null pointer it finds.
        /// </summary>
        public unsafe void clear_usb_buf()
        {
            mutex.WaitOne();
            buf_num = 0;
            for (int i = 0; i < 2048; i++)
            {
                if (usb_read_buf[i].pac != null)
                {
                    Marshal.FreeHGlobal((IntPtr)usb_read_buf[i].pac);
                }
                usb_read_buf[i].pac = null;
            }
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// Copies the packet into a fresh unmanaged block and appends it with the current tick
        /// count, so pop_usb_pac can skip packets that arrived before a request was sent. When 2048
        /// packets are already queued, the new packet is dropped without notice.
        /// </summary>
        private unsafe void push_usb_pac(ref USBPac pac)
        {
            mutex.WaitOne();
            if (buf_num < 2048)
            {
                USBPac* buf = (USBPac*)Marshal.AllocHGlobal(sizeof(USBPac));
                if ((IntPtr)buf != IntPtr.Zero)
                {
                    *buf = pac;
                    usb_read_buf[buf_num].pac = buf;
                    // Environment.TickCount counts milliseconds; it is the same clock the senders
                    // read into rev_calc before sending.
                    usb_read_buf[buf_num].time = Environment.TickCount;
                    buf_num++;
                }
            }
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// Removes the first queued packet whose bytes equal pac exactly, comparing the whole
        /// sizeof(USBPac) block with Mem.memcmp. pac is first copied to unmanaged memory so that
        /// both sides of the comparison are raw pointers. If no queued packet matches, the queue is
        /// unchanged.
        /// </summary>
        public unsafe void delete_usb_pact(ref USBPac pac)
        {
            mutex.WaitOne();
            USBPac* buf = (USBPac*)Marshal.AllocHGlobal(sizeof(USBPac));
            *buf = pac;
            int i;
            int index=0;
            bool bFound = false;
            //find in buf
            for(i=0;i<buf_num;i++)
            {
                if(Mem.memcmp(usb_read_buf[i].pac, buf, sizeof(USBPac))==0)
                {
                    bFound = true;
                    index = i;
                    break;
                }
            }
            if(bFound)
            {
                Marshal.FreeHGlobal((IntPtr)usb_read_buf[index].pac);
                // Shift the later entries down one slot to keep the queue packed and in arrival
                // order; the duplicated last slot is then emptied.
                for (i = index; i < buf_num - 1; i++)
                {
                    usb_read_buf[i] = usb_read_buf[i + 1];
                }
                buf_num--;
                usb_read_buf[buf_num].pac = null;
            }
            Marshal.FreeHGlobal((IntPtr)buf);
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// The first queued packet with the given command that arrived at or after timestart is
        /// copied to pac and removed the way delete_usb_pact removes one. If none is queued, the
        /// result is false.
        /// </summary>
        private unsafe bool pop_usb_pac(USBPac* pac, byte command, int timestart)
        {
            mutex.WaitOne();
            bool bFound = false;
            for (int i = 0; i < buf_num; i++)
            {
                // The time test uses the caller's start tick, so a reply of the same command left
                // over from an earlier request is skipped. A timestart of 0, the default in
                // ReadAsyn, accepts any packet whose recorded tick is not negative.
                if (usb_read_buf[i].pac->pac.command == command && usb_read_buf[i].time >= timestart)
                {
                    *pac = *usb_read_buf[i].pac;
                    Marshal.FreeHGlobal((IntPtr)usb_read_buf[i].pac);
                    // The loop continues from the match position in i and shifts the rest down, as
                    // delete_usb_pact does.
                    for (; i < buf_num - 1; i++)
                    {
                        usb_read_buf[i] = usb_read_buf[i + 1];
                    }
                    buf_num--;
                    usb_read_buf[buf_num].pac = null;
                    bFound = true;
                    break;
                }
            }
            mutex.ReleaseMutex();
            return bFound;
        }

        /// <summary>
        /// Pins the caller's variable with fixed so the pointer overload can write the found packet
        /// straight into it.
        /// </summary>
        private unsafe bool pop_usb_pac(ref USBPac pac, byte command, int timestart)
        {
            fixed (USBPac* p = &pac)
            {
                return pop_usb_pac(p, command, timestart);
            }
        }

        // check inusb state
        private ThreadStart usbStateRef;
        private Thread usbStateThread;
        /// <summary>
        /// Set by closeStateCheckThread and polled by the state loop every 50 ms; it is volatile so
        /// the loop sees the change without caching the value.
        /// </summary>
        private volatile bool needStopUsbStateThread;
        /// <summary>
        /// Chooses how run, runR and runRM wait for replies. When true, the reader thread owns
        /// device reads and replies are taken from the queue; when false, the caller reads the
        /// device directly.
        /// </summary>
        private volatile bool beInAutoReadMode;
        /// <summary>
        /// Starts empty with a maximum count of one. The state thread releases it once on exit and
        /// closeStateCheckThread waits on it, so closing blocks until the reader and the device
        /// have been shut down.
        /// </summary>
        private Semaphore usb_sem_check = new Semaphore(0, 1);
        /// <summary>
        /// Clears leftover packets, then launches the polling thread. beInAutoReadMode is set after
        /// the thread starts; from then on the command methods take replies from the queue, even
        /// before the device has been opened.
        /// </summary>
        public void openStateCheckThread()
        {
            // clear left
            clear_usb_buf();

            needStopUsbStateThread = false;
            usbStateRef = new ThreadStart(usbStateCheckProcess);
            usbStateThread = new Thread(usbStateRef);
            usbStateThread.Name = "usb state check thread";
            usbStateThread.Start();
            beInAutoReadMode = true;
        }

        /// <summary>
        /// Asks the state loop to stop and blocks until it signals the semaphore, which it does
        /// after closing the reader and the device if they were open. When no thread is running it
        /// does nothing, and auto-read mode stays as it was.
        /// </summary>
        public void closeStateCheckThread()
        {
            if (usbStateThread != null && usbStateThread.IsAlive)
            {
                needStopUsbStateThread = true;
                usb_sem_check.WaitOne();
                needStopUsbStateThread = false;
                beInAutoReadMode = false;
            }
        }

        // read thread process
        private ThreadStart usbReadRef;
        private Thread usbReadThread;
        /// <summary>
        /// Polled once per pass by usbReadProcess, so the loop sees it only after ReadPac has
        /// returned; closeRevThread calls usb.StopRead after setting it.
        /// </summary>
        private volatile bool needStopUsbReadThread;
        /// <summary>
        /// Released once when the read loop exits. closeRevThread waits on it before clearing the
        /// queue, so no push can land after the clear.
        /// </summary>
        private Semaphore usb_sem_rev = new Semaphore(0, 1);
        /// <summary>
        /// Optional per-packet hook. It is invoked on the reader thread after the packet is queued,
        /// with the queue mutex already released.
        /// </summary>
        public OnUsbRev usb_rev_cb;

        /// <summary>
        /// Called by the state loop right after a successful Open. It clears leftover packets so
        /// that replies from a previous connection cannot satisfy a new request.
        /// </summary>
        private void openRevThread()
        {
            // clear left
            clear_usb_buf();

            needStopUsbReadThread = false;
            usbReadRef = new ThreadStart(usbReadProcess);
            usbReadThread = new Thread(usbReadRef);
            usbReadThread.Name = "usb read thread";
            usbReadThread.Start();
        }

        /// <summary>
        /// Stops the reader in this order: set the stop flag, stop writes, wait 100 ms, stop reads,
        /// then wait for the reader to signal its exit. Only after that does it clear the queue and
        /// reset the flag for the next open. If the reader thread was never created, it does
        /// nothing.
        /// </summary>
        private void closeRevThread()
        {
            if (usbReadThread != null)
            {
                needStopUsbReadThread = true;
                usb.StopWrite();
                Thread.Sleep(100);
                usb.StopRead();
                usb_sem_rev.WaitOne();
                clear_usb_buf();
                needStopUsbReadThread = false;    // for open 
            }
        }

        /// <summary>
        /// Body of the reader thread. It reads whole packets with timeout 0 and keeps only those
        /// that decode and have a command below 0x1C; each kept packet is queued and then passed to
        /// usb_rev_cb. Short reads are skipped, as is every pass while bOpened is false, and the
        /// loop tries again at once.
        /// </summary>
        private unsafe void usbReadProcess()
        {
            USBPac pac = new USBPac();
            do
            {
                if (bOpened && (ReadPac(ref pac, 0) == sizeof(USBPac)))
                {
                    // 0x1C is 28, the same bound ReadAsyn checks, so every queued packet has a
                    // command that ReadAsyn accepts.
                    if (Transef.usb_decodeUsbPac(ref pac) && pac.pac.command < 0x1C)
                    {
                        push_usb_pac(ref pac);
                        if (usb_rev_cb != null)
                            usb_rev_cb(ref pac);
                    }
                }
            } while (!needStopUsbReadThread);
            // Clear the flag, then signal closeRevThread that the loop has ended.
            needStopUsbReadThread = false;
            usb_sem_rev.Release();
        }

        /// <summary>
        /// Every 50 ms, compares device presence with bOpened. A newly present device is opened and
        /// gets a reader thread. A vanished device is marked closed first, so the reader stops
        /// reading it, then the reader is joined and the handle closed. A failed Open leaves
        /// bOpened false and is retried on the next pass.
        /// </summary>
        private void usbStateCheckProcess()
        {
            do
            {
                if (isExist())
                {
                    if (!bOpened)
                    {
                        bOpened = Open(); // reconntion
                        if (bOpened)
                        {
                            openRevThread();
                        }
                    }
                }
                else
                {
                    if (bOpened)
                    {
                        bOpened = false;
                        closeRevThread();
                        Close();
                    }
                }
                Thread.Sleep(50);
            } while (!needStopUsbStateThread);
            // On stop, an open connection is torn down the same way as on removal, before the
            // semaphore is released.
            if (bOpened)
            {
                closeRevThread();
                Close();
            }
            bOpened = false;
            needStopUsbStateThread = false;
            usb_sem_check.Release();
        }
        #endregion

        #region functions
        /// <summary>
        /// Turns off the core's version check and resets the defaults. The queue slots are nulled
        /// under the mutex so that clear_usb_buf and push_usb_pac start from an empty, all-null
        /// array.
        /// </summary>
        public unsafe USBHID()
        {
            // cancle version check
            usb.DisableVersionCheck();

            dfuCoreAddr = 0x08008000;
            appStartAddr = 0x08010000;
            romBaseAddr = 0x08000000;
            appAreaSize = 0;
            bOpened = false;
            // init ptr of thread
            needStopUsbReadThread = false;
            needStopUsbStateThread = false;
            // clear usr read buff
            buf_num = 0;
            mutex.WaitOne();
            for (int i = 0; i < 2048; i++)
            {
                usb_read_buf[i].pac = null;
            }
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// Copies a device description into the public fields. Only the first appPagesSum and
        /// picPagesSum page sizes are copied; later entries keep their earlier values. appPagesSum
        /// must not exceed 0x5000 and picPagesSum must not exceed 1024, the lengths of this class's
        /// arrays, or the copy throws IndexOutOfRangeException.
        /// </summary>
        public void loadDeviceInfo(ref DeviceInfo.Info infor)
        {
            // parse info
            devName = infor.name;
            usb_vid = infor.usb_vid;
            usb_pid = infor.usb_pid;
            romBaseAddr = infor.romBaseAddr;
            appStartAddr = infor.appStartAddr;
            dfuCoreAddr = infor.dfuCoreAddr;
            uqidAddr = infor.uqidAddr;
            markAddr = infor.markAddr;
            minVersion = infor.minVersion;
            appAreaSize = infor.appAreaSize;
            appPagesSum = infor.appPagesSum;
            usr_obj_addr = infor.usr_obj_info_addr;

            guid = infor.guid;

            for (UInt32 i = 0; i < appPagesSum; i++)
            {
                pageSize[i] = infor.pageSize[i];
            }

            picPagesSum = infor.picPagesSum;
            pic_base_addr = infor.pic_base_addr;
            for (UInt32 i = 0; i < picPagesSum; i++)
            {
                picPageSize[i] = infor.picPageSize[i];
            }
        }

        #region test
        /// <summary>
        /// Fills size bytes at pdata with pseudo-random values. The seed is the tick count, so two
        /// calls in the same millisecond produce the same bytes. Next(0, 0xffff) % 0x100 keeps only
        /// the low byte; for example, 0x1234 becomes 0x34.
        /// </summary>
        unsafe void CreateRandomData(void* pdata, UInt32 size)
        {
            byte* pd = (byte*)pdata;
            Random random = new Random(Environment.TickCount);
            for(UInt32 i=0;i<size;i++)
            {
                *(pd+i) = (byte)(random.Next(0, 0xffff) % 0x100);
            }
        }

        #endregion

        #region usb operation
        /// <summary>
        /// The wrappers from here to GetSerialNumString forward their arguments to the core object
        /// and return its result unchanged.
        /// </summary>
        public void Init(UInt16 vid, UInt16 pid)
        {
            usb.Init(vid, pid);
        }

        public UInt16 getUSBVid()
        {
            return usb.getUSbVid();
        }

        public UInt16 getUSBPid()
        {
            return usb.getUSbPid();
        }

        /// <summary>
        /// Polled by the state thread every 50 ms to decide whether to open or close the device.
        /// </summary>
        public bool isExist()
        {
            return usb.isExist();
        }

        public bool Open()
        {
            return usb.Open();
        }

        public bool Close()
        {
            return usb.Close();
        }

        public unsafe bool GetSerialNumString(void* Buffer, UInt32 BufferLength)
        {
            return usb.GetSerialNumberString(Buffer,BufferLength);
        }
        #endregion

        #region Packet opeation
        /// <summary>
        /// Writes one packet and returns the byte count that the core reports through the pointer
        /// argument. Callers compare it with sizeof(USBPac), so anything shorter counts as a failed
        /// send.
        /// </summary>
        public unsafe int SendPac(USBPac* pac, int timeout = 0)
        {
            int sendlen;
            usb.Write(pac,(UInt32)sizeof(USBPac),(UInt32*)&sendlen, timeout);
            return sendlen;
        }

        /// <summary>
        /// Reads one packet into pac and returns the number of bytes read; a timeout of 0 is passed
        /// to the core unchanged.
        /// </summary>
        public unsafe int ReadPac(USBPac* pac, int timeout = 0)
        {
            int readlen;
            usb.Read(pac, (UInt32)sizeof(USBPac), (UInt32*)&readlen, timeout);
            return readlen;
        }

        /// <summary>
        /// Reads into a local and then copies it to pac, because a ref argument cannot be passed as
        /// a pointer without pinning.
        /// </summary>
        public unsafe int ReadPac(ref USBPac pac, int timeout = 0)
        {
            int readlen;
            USBPac buf;
            usb.Read(&buf, (UInt32)sizeof(USBPac), (UInt32*)&readlen, timeout);
            pac = buf;
            return readlen;
        }

        /// <summary>
        /// Polls the receive queue every 10 ms for a packet with this command that arrived at or
        /// after timestart. It returns sizeof(USBPac) when one is found, or 0 after the timeout. A
        /// timeout of 0 means 1000 ms. A command of 28 or above returns 0 at once, since the reader
        /// never queues such packets. Example: with timeout 0 and no reply, it polls roughly 100
        /// times over one second, then returns 0.
        /// </summary>
        public unsafe int ReadAsyn(USBPac* pac, byte command, int timeout = 0, int timestart = 0)
        {
            if (command < 28)
            {
                if (timeout == 0)
                {
                    timeout = 1000;
                }
                int rev_calc = Environment.TickCount;
                while (true)
                {
                    if (pop_usb_pac(pac, command, timestart))
                    {
                        return sizeof(USBPac);
                    }
                    // The deadline is checked after the lookup, so even an already expired timeout
                    // gets one look at the queue.
                    if (Environment.TickCount >= (rev_calc + timeout))
                    {
                        break;
                    }
                    Thread.Sleep(10);
                }
                return 0;
            }
            return 0;
        }

        /// <summary>
        /// Works like ReadAsyn but waits for either confirmation command. CONFIRM_Y is looked up
        /// before CONFIRM_N on each pass, so if both are queued the Y reply is taken and the N
        /// reply stays queued. The caller tells which one arrived from pac's command.
        /// </summary>
        public unsafe int ReadYesNoAsyn(USBPac* pac, int timeout = 0, int timestart = 0)
        {
            if (timeout == 0)
            {
                timeout = 1000;
            }
            int rev_calc = Environment.TickCount;
            while (true)
            {
                if (pop_usb_pac(pac, (byte)HidCmd.HID_CMD_CONFIRM_Y, timestart))
                {
                    return sizeof(USBPac);
                }
                if (pop_usb_pac(pac, (byte)HidCmd.HID_CMD_CONFIRM_N, timestart))
                {
                    return sizeof(USBPac);
                }
                if (Environment.TickCount >= (rev_calc + timeout))
                {
                    break;
                }
                Thread.Sleep(10);
            }
            return 0;
        }

        /// <summary>
        /// Same loop as the pointer overload, using the pinning overload of pop_usb_pac.
        /// </summary>
        public unsafe int ReadAsyn(ref USBPac pac, byte command, int timeout = 0, int timestart = 0)
        {
            if (command < 28)
            {
                if (timeout == 0)
                {
                    timeout = 1000;
                }
                int rev_calc = Environment.TickCount;
                while (true)
                {
                    if (pop_usb_pac(ref pac, command, timestart))
                    {
                        return sizeof(USBPac);
                    }
                    if (Environment.TickCount >= (rev_calc + timeout))
                    {
                        break;
                    }
                    Thread.Sleep(10);
                }
                return 0;
            }
            return 0;
        }

        /// <summary>
        /// Sends one command and collects a multi-packet answer: readSize bytes are taken in
        /// 40-byte pieces, one reply packet per piece, and each piece is copied from the packet's
        /// buffer into prev at offset i. Example: readSize 100 takes pieces of 40, 40 and 20 from
        /// three packets. A short read, a decode failure or an unexpected command stops the loop
        /// and returns false; bytes already copied stay in prev. With bNeedACK false, it returns
        /// true as soon as the send succeeds.
        /// </summary>
        public unsafe bool runRM(byte command, void* prev, UInt32 readSize, void* sendPara, byte sendParaSize = 0, int timeout = 1000, bool bNeedACK=true)
        {
            USBPac pac;
            bool bResult = true;
            UInt32 i = 0;
            UInt32 readCore;
            byte* pr = (byte*)prev;
            // Taken before sending, so in queue mode a reply that arrives while the send is still
            // running is accepted, while older packets with the same command are ignored.
            int rev_calc = Environment.TickCount;

            Transef.usb_encodeUsbPac(&pac, command, sendPara, sendParaSize, bNeedACK);
            // The send always uses a 1000 ms timeout; the timeout parameter governs only the
            // reads.
            if (this.SendPac(&pac,1000) == sizeof(USBPac))
            {
                if (bNeedACK)
                {
                    for (i = 0; i < readSize; i += readCore)
                    {
                        readCore = 40;
                        if (readCore + i > readSize)
                        {
                            readCore = readSize - i;
                        }
                        Mem.memset(&pac, 0, sizeof(USBPac));
                        // Direct reads are used only when no reader thread owns the device; in
                        // auto-read mode, ReadAsyn takes the reply from the queue instead.
                        if (!beInAutoReadMode)
                        {
                            if (this.ReadPac(&pac, timeout) == sizeof(USBPac))
                            {
                                if (Transef.usb_decodeUsbPac(&pac))
                                {
                                    if (pac.pac.command == command)
                                    {
                                        Mem.memcpy(pr + i, &pac.pac.buf.FixedElementField, (int)readCore);
                                    }
                                    else
                                    {
                                        bResult = false;
                                        break;
                                    }
                                }
                                else
                                {
                                    bResult = false;
                                    break;
                                }
                            }
                            else
                            {
                                bResult = false;
                                break;
                            }
                        }
                        else
                        {
                            // Every piece uses the same rev_calc, so any packet that arrived after
                            // the request qualifies. Each pop removes the earliest match, which
                            // keeps the pieces in arrival order.
                            if (ReadAsyn(&pac, command, timeout, rev_calc) == sizeof(USBPac))
                            {
                                Mem.memcpy(pr + i, &pac.pac.buf.FixedElementField, (int)readCore);
                            }
                            else
                            {
                                bResult = false;
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Single-reply form of runRM: sends the command and copies the first readSize bytes of one
        /// matching reply into prev. readSize is a byte, so at most 255 bytes can be requested.
        /// With bNeedAck false, success means only that the packet was sent.
        /// </summary>
        public unsafe bool runR(byte command, void* prev, byte readSize, void* sendPara, byte sendParaSize = 0, int timeout = 0, bool bNeedAck=true)
        {
            USBPac pac;
            bool bResult = false;
            int rev_calc = Environment.TickCount;

            Transef.usb_encodeUsbPac(&pac, command, sendPara, sendParaSize, bNeedAck);
            if (this.SendPac(&pac,1000) == sizeof(USBPac))
            {
                if (bNeedAck)
                {
                    Mem.memset(&pac, 0, sizeof(USBPac));
                    if (!beInAutoReadMode)
                    {
                        if ((this.ReadPac(&pac, timeout) == sizeof(USBPac)) && 
                            Transef.usb_decodeUsbPac(&pac) && 
                            (pac.pac.command == command))
                        {
                            Mem.memcpy(prev, &pac.pac.buf.FixedElementField, readSize);
                            bResult = true;
                        }
                    }
                    else
                    {
                        // A timeout of 0 becomes 1000 ms inside ReadAsyn; in direct mode the 0
                        // goes to the core unchanged.
                        if (ReadAsyn(&pac, command, timeout, rev_calc) == sizeof(USBPac))
                        {
                            Mem.memcpy(prev, &pac.pac.buf.FixedElementField, readSize);
                            bResult = true;
                        }
                    }
                }
                else bResult = true;
            }
            return bResult;
        }

        /// <summary>
        /// Sends a command and counts success only on a HID_CMD_CONFIRM_Y reply. A CONFIRM_N reply,
        /// any other command or no reply gives false. Unlike runR, it discards the reply's payload.
        /// </summary>
        public unsafe bool run(byte command, void* para, byte paraSize = 0, int timeout = 0, bool bNeedAck = true)
        {
            USBPac pac;
            bool bResult = false;
            int rev_calc = Environment.TickCount;

            Transef.usb_encodeUsbPac(&pac, command, para, paraSize, bNeedAck);
            if (this.SendPac(&pac,1000) == sizeof(USBPac))
            {
                if (bNeedAck)
                {
                    Mem.memset(&pac, 0, sizeof(USBPac));
                    if (!beInAutoReadMode)
                    {
                        if (this.ReadPac(&pac, timeout) == sizeof(USBPac) &&
                            Transef.usb_decodeUsbPac(&pac) &&
                            (pac.pac.command == (byte)HidCmd.HID_CMD_CONFIRM_Y))
                        {
                            bResult = true;
                        }
                    }
                    else
                    {
                        // In queue mode a CONFIRM_N reply is also consumed here, so it cannot be
                        // taken as the answer to a later request.
                        if (ReadYesNoAsyn(&pac, timeout, rev_calc) == sizeof(USBPac)&&
                            (pac.pac.command == (byte)HidCmd.HID_CMD_CONFIRM_Y))   // get a HID_CMD_CONFIRM_Y
                        {
                            bResult = true;
                        }
                    }
                }
                else bResult = true;
            }
            return bResult;
        }
        #endregion

        #region dfu custom protcol

        /// <summary>
        /// True only when the device answers CMD_INFU_STATE with a positive confirmation.
        /// </summary>
        public unsafe bool isInDFU()
        {
            return this.run((byte)HidCmd.CMD_INFU_STATE, null, 0, 0);
        }

        /// <summary>
        /// ispUnLock and ispLock bracket the erase and write sequences below; the callers here call
        /// ispLock even when unlocking failed.
        /// </summary>
        public unsafe bool ispLock()
        {
            return this.run((byte)HidCmd.CMD_ISP_LOCK, null, 0, 0);
        }

        public unsafe bool ispUnLock()
        {
            return this.run((byte)HidCmd.CMD_ISP_UNLOCK, null, 0, 0);
        }

        /// <summary>
        /// Unlocks, sends the command only if the unlock was confirmed, then always relocks. The
        /// result reflects only the enable command.
        /// </summary>
        public unsafe bool ispReadEnable()
        {
            bool bResult = false;
            if (this.ispUnLock())
            {
                bResult = this.run((byte)HidCmd.CMD_ISP_READ_ENABLE, null, 0, 0);
            }
            this.ispLock();
            return bResult;

        }

        /// <summary>
        /// Same unlock, command and relock sequence as ispReadEnable.
        /// </summary>
        public unsafe bool ispReadDisable()
        {
            bool bResult = false;
            if (this.ispUnLock())
            {
                bResult =this.run((byte)HidCmd.CMD_ISP_READ_DISABLE, null, 0, 0);
            }
            this.ispLock();
            return bResult;
        }

        /// <summary>
        /// Passes &amp;addr, so the address goes out as its four in-memory bytes, and waits for no
        /// confirmation. True means the packet was sent, not that the page was erased. Callers must
        /// unlock first, as the ap* erase methods do.
        /// </summary>
        public unsafe bool ispErasePage(UInt32 addr)
        {
            return this.run((byte)HidCmd.CMD_ISP_ERASE, &addr, 4, timeout: 1000, bNeedAck: false);
        }

        /// <summary>
        /// Builds the parameter block (address as little-endian bytes 0-3, size at byte 4, data
        /// from byte 5) and sends size+5 bytes of it without waiting for a reply. Example: addr
        /// 0x08010000 and size 40 give bytes 00 00 01 08 28, then the 40 data bytes, 45 bytes in
        /// all. The 64-byte array is copied to unmanaged memory because run takes a pointer.
        /// </summary>
        public unsafe bool ispWrite(UInt32 addr, void* data, byte size)
        {
            byte k;
            byte* pd = (byte*)data;
            byte[] buf = new byte[64];
            buf[0] = (byte)(addr & 0xff);
            buf[1] = (byte)((addr & 0xff00) >> 0x08);
            buf[2] = (byte)((addr & 0xff0000) >> 0x10);
            buf[3] = (byte)((addr & 0xff000000) >> 0x18);
            buf[4] = size;

            for (k = 0; k < size; k++)
            {
                buf[5 + k] = *(pd + k);
            }
            IntPtr ptr = Marshal.AllocHGlobal(buf.Length);
            Marshal.Copy(buf, 0, ptr, buf.Length);
            bool Result= this.run((byte)HidCmd.CMD_ISP_WRITE, (void*)ptr, (byte)(size + 5), timeout: 1000, bNeedAck: false);
            Marshal.FreeHGlobal(ptr);
            return Result;
        }

        /// <summary>
        /// Same block layout as the pointer overload, with the data read from an array.
        /// </summary>
        public unsafe bool ispWrite(UInt32 addr, byte[] data, byte size)
        {
            byte k;
            byte[] buf = new byte[64];
            buf[0] = (byte)(addr & 0xff);
            buf[1] = (byte)((addr & 0xff00) >> 0x08);
            buf[2] = (byte)((addr & 0xff0000) >> 0x10);
            buf[3] = (byte)((addr & 0xff000000) >> 0x18);
            buf[4] = size;
            

            for (k = 0; k < size; k++)
            {
                buf[5 + k] = data[k];
            }
            IntPtr ptr = Marshal.AllocHGlobal(buf.Length);
            Marshal.Copy(buf, 0, ptr, buf.Length);
            bool Result = this.run((byte)HidCmd.CMD_ISP_WRITE, (void*)ptr, (byte)(size + 5), timeout: 1000,bNeedAck:false);
            Marshal.FreeHGlobal(ptr);
            return Result;
        }

        /// <summary>
        /// Splits size bytes into 40-byte ispWrite calls at consecutive addresses and stops at the
        /// first failed send. Example: 100 bytes at address A go out as 40 at A, 40 at A+40 and 20
        /// at A+80. A size of 0 sends nothing and returns true.
        /// </summary>
        public unsafe bool ispWriteHuge(UInt32 addr, void* data, UInt32 size)
        {
            bool bResult = true;
            byte coreSize;
            UInt32 i = 0;
            UInt32 writeAddr;
            byte* p = (byte*)data;
            writeAddr = addr;
            while (i < size)
            {
                coreSize = 40;
                if ((i + coreSize) > size)
                {
                    coreSize = (byte)(size - i);
                }
                if (!this.ispWrite(writeAddr, p, coreSize))
                {
                    bResult = false;
                    break;
                }
                p += coreSize;
                i += coreSize;
                writeAddr += coreSize;
                
            }
            return bResult;
        }

        /// <summary>
        /// Copies the first size bytes of data to unmanaged memory once, then splits the writes
        /// exactly as the pointer overload does.
        /// </summary>
        public unsafe bool ispWriteHuge(UInt32 addr, byte[] data, UInt32 size)
        {
            bool bResult = true;
            byte coreSize;
            UInt32 i = 0;
            UInt32 writeAddr;
            byte* p;
            IntPtr ptr =Marshal.AllocHGlobal((int)size);
            Marshal.Copy(data, 0, ptr, (int)size);
            p = (byte*)(void*)ptr;
            writeAddr = addr;
            while (i < size)
            {
                coreSize = 40;
                if ((i + coreSize) > size)
                {
                    coreSize = (byte)(size - i);
                }
                if (!this.ispWrite(writeAddr, p, coreSize))
                {
                    bResult = false;
                    break;
                }
                p += coreSize;
                i += coreSize;
                writeAddr += coreSize;
            }
            Marshal.FreeHGlobal(ptr);
            return bResult;
        }

        /// <summary>
        /// Sends the address and a one-byte length as a 5-byte block, and runR copies size bytes of
        /// the single reply into data. The timeout of 0 becomes 1000 ms in auto-read mode.
        /// </summary>
        public unsafe bool ispRead(UInt32 addr, void* data, byte size)
        {
            byte[] buf = new byte[5];
            buf[0] = (byte)(addr & 0xff);
            buf[1] = (byte)((addr & 0xff00) >> 0x08);
            buf[2] = (byte)((addr & 0xff0000) >> 0x10);
            buf[3] = (byte)((addr & 0xff000000) >> 0x18);
            buf[4] = size;
            IntPtr ptr = Marshal.AllocHGlobal(buf.Length);
            Marshal.Copy(buf, 0, ptr, buf.Length);
            bool Result= this.runR((byte)HidCmd.CMD_ISP_READ, data, size, (void*)ptr, 5, timeout: 0);
            Marshal.FreeHGlobal(ptr);
            return Result;
        }

        /// <summary>
        /// Reads into a temporary unmanaged buffer. The copy into data happens whether or not runR
        /// succeeded, so check the result before using data.
        /// </summary>
        public unsafe bool ispRead(UInt32 addr, byte[] data, byte size)
        {
            byte[] buf = new byte[5];
            buf[0] = (byte)(addr & 0xff);
            buf[1] = (byte)((addr & 0xff00) >> 0x08);
            buf[2] = (byte)((addr & 0xff0000) >> 0x10);
            buf[3] = (byte)((addr & 0xff000000) >> 0x18);
            buf[4] = size;
            IntPtr SETPTR = Marshal.AllocHGlobal(buf.Length);
            Marshal.Copy(buf, 0, SETPTR, buf.Length);

            IntPtr RETPTR = Marshal.AllocHGlobal(size);
            bool Result = this.runR((byte)HidCmd.CMD_ISP_READ, (void*)RETPTR, size, (void*)SETPTR, 5, timeout: 0);
            Marshal.Copy(RETPTR, data, 0, size);
            Marshal.FreeHGlobal(RETPTR);
            Marshal.FreeHGlobal(SETPTR);
            
            return Result;
        }

        /// <summary>
        /// Requests up to 65535 bytes with one command. The length goes as two little-endian bytes
        /// at offsets 4 and 5, and runRM gathers the answer in 40-byte packets with a 1000 ms
        /// timeout for each. Example: size 4000 gives length bytes A0 0F and expects 100 reply
        /// packets.
        /// </summary>
        public unsafe bool ispReadMore(UInt32 addr, void* data, UInt16 size)
        {
            byte[] buf = new byte[6];
            buf[0] = (byte)(addr & 0xff);
            buf[1] = (byte)((addr & 0xff00) >> 0x08);
            buf[2] = (byte)((addr & 0xff0000) >> 0x10);
            buf[3] = (byte)((addr & 0xff000000) >> 0x18);
            buf[4] = (byte)(size & 0xff);
            buf[5] = (byte)((size & 0xff00) >> 8);
            IntPtr ptr = Marshal.AllocHGlobal(buf.Length);
            Marshal.Copy(buf, 0, ptr, buf.Length);
            bool bResult = this.runRM((byte)HidCmd.CMD_ISP_READ_MORE, data, size, (void*)ptr, 6, 1000);
            Marshal.FreeHGlobal(ptr);
            return bResult;
        }

        /// <summary>
        /// As in the byte[] ispRead, data is filled from the temporary buffer whatever the result.
        /// </summary>
        public unsafe bool ispReadMore(UInt32 addr, byte[] data, UInt16 size)
        {
            byte[] buf = new byte[6];
            buf[0] = (byte)(addr & 0xff);
            buf[1] = (byte)((addr & 0xff00) >> 0x08);
            buf[2] = (byte)((addr & 0xff0000) >> 0x10);
            buf[3] = (byte)((addr & 0xff000000) >> 0x18);
            buf[4] = (byte)(size & 0xff);
            buf[5] = (byte)((size & 0xff00) >> 8);
            IntPtr SETPTR = Marshal.AllocHGlobal(buf.Length);
            Marshal.Copy(buf, 0, SETPTR, buf.Length);

            IntPtr ret = Marshal.AllocHGlobal(size);
            bool bResult = this.runRM((byte)HidCmd.CMD_ISP_READ_MORE, (void*)ret, size, (void*)SETPTR, 6, 1000);
            Marshal.Copy(ret, data, 0, size);
            Marshal.FreeHGlobal(ret);
            Marshal.FreeHGlobal(SETPTR);
            return bResult;
        }

        /// <summary>
        /// Reads in 4000-byte ispReadMore requests at consecutive addresses and stops at the first
        /// failure. Example: 10000 bytes become requests of 4000, 4000 and 2000 bytes.
        /// </summary>
        public unsafe bool ispReadHuge(UInt32 addr, void* data, UInt32 size)
        {
            bool bResult = true;
            UInt16 coreSize;
            UInt32 i = 0;
            UInt32 writeAddr;
            byte* p = (byte*)data;

            writeAddr = addr;
            while (i < size)
            {
                coreSize = 4000;
                if ((i + coreSize) > size)
                {
                    coreSize = (UInt16)(size - i);
                }
                if (!this.ispReadMore(writeAddr, p, coreSize))
                {
                    bResult = false;
                    break;
                }
                p += coreSize;
                i += coreSize;
                writeAddr += coreSize;
            }

            return bResult;
        }

        /// <summary>
        /// Reads into one unmanaged buffer of size bytes and copies all of it into data at the end,
        /// including after a failure.
        /// </summary>
        public unsafe bool ispReadHuge(UInt32 addr, byte[] data, UInt32 size)
        {
            bool bResult = true;
            UInt16 coreSize;
            UInt32 i = 0;
            UInt32 writeAddr;
            IntPtr ret = Marshal.AllocHGlobal((int)size);
            byte* p = (byte*)(void*)ret;

            writeAddr = addr;
            while (i < size)
            {
                coreSize = 4000;
                if ((i + coreSize) > size)
                {
                    coreSize = (UInt16)(size - i);
                }
                if (!this.ispReadMore(writeAddr, p, coreSize))
                {
                    bResult = false;
                    break;
                }
                p += coreSize;
                i += coreSize;
                writeAddr += coreSize;
            }
            Marshal.Copy(ret, data, 0, (int)size);
            Marshal.FreeHGlobal(ret);
            return bResult;
        }

        /// <summary>
        /// The 52-byte parameter block is: x in the low 16 bits and y in the high 16 bits of the
        /// first word, then the length byte at offset 4, then text bytes from offset 5. Each char
        /// is cut to its low byte, and at most 47 characters fit, so longer text is cut to 47.
        /// </summary>
        public unsafe bool lcdDrawText(UInt16 x, UInt16 y, string text)
        {
            // 52 bytes holds the 4-byte position, the count byte and 47 characters.
            IntPtr ptr = Marshal.AllocHGlobal(52);
            Mem.memset((void*)ptr, 0, 52);

            UInt32* para_p = (UInt32*)(void*)ptr;
            byte* para = (byte*)(void*)ptr;
            byte* cnt_p = para + 4;
            *(Int32*)para_p = (x | (y << 16));
            *cnt_p = (byte)Math.Min(text.Length, 47);
            for (int k = 0; k < *cnt_p; k++)
            {
                *(para + (k + 5)) = (byte)text.ElementAt(k);
            }
            // The full 52-byte block is sent whatever the text length; unused bytes stay zero from
            // the memset.
            bool Result =this.run((byte)HidCmd.CMD_LCD_TXT, para, 52, timeout: 1000);
            Marshal.FreeHGlobal(ptr);
            return Result;
        }

        /// <summary>
        /// Also resets the row counter, so the next lcdShowLine draws at the top.
        /// </summary>
        public unsafe bool lcdClear()
        {
            line = 0;
            return this.run((byte)HidCmd.CMD_LCD_CLEAR, null, 0, timeout: 1000);
        }

        public void lcdResetLine()
        {
            line = 0;
        }

        /// <summary>
        /// Draws at x 1 and y = line*8, then advances the counter, so the third call after a reset
        /// draws at y 16. The counter advances even when drawing fails.
        /// </summary>
        public bool lcdShowLine(string text)
        {
            bool bResult = this.lcdDrawText(1, (UInt16)(line * 8), text);
            line++;
            return bResult;
        }

        /// <summary>
        /// Waits up to 1000 ms for a positive confirmation of the reset command.
        /// </summary>
        public unsafe bool mcuRst()
        {
            return this.run((byte)HidCmd.CMD_RESET, null,0, timeout: 1000);
        }

        public unsafe bool apGetCoreCopyright(ref string copyright)
        {
            bool bResult = false;
            string str1;
            string str2;
            string str3;
            byte* dat;
            IntPtr ptr = Marshal.AllocHGlobal(256);
            dat = (byte*)(void*)ptr;
            if (this.ispReadHuge(dfuCoreAddr, dat, 256))
            {
                byte[] offs = new byte[3];
                offs[0] = 0;
                offs[1] = 0;
                offs[2] = 0;
                // A NUL at offset 0 records 0, which the loop reads as not yet found, so that NUL
                // is passed over.
                for (UInt32 i = 0; i < 256; i++)
                {
                    if (*(dat + i) == 0)
                    {
                        if (offs[0] == 0)
                        {
                            offs[0] = (byte)i;
                        }
                        else if (offs[1] == 0)
                        {
                            offs[1] = (byte)i;
                        }
                        else if (offs[2] == 0)
                        {
                            offs[2] = (byte)i;
                            break;
                        }
                    }
                }

                // Without three NULs, such as in blank flash, there is no text and the result is false.
                if (offs[2] != 0)
                {
                    str1 = Encoding.UTF8.GetString(dat, offs[0]) + " ";
                    // The "+ 1" in each length and pointer skips the previous NUL, so each later
                    // string starts just after that NUL.
                    str2 = Encoding.UTF8.GetString(dat + offs[0] + 1, offs[1] - offs[0] - 1) + " ";
                    str3 = Encoding.UTF8.GetString(dat + offs[1] + 1, offs[2] - offs[1] - 1);
                    copyright = str1 + str2 + str3;
                    bResult = true;
                }
            }
            Marshal.FreeHGlobal(ptr);
            return bResult;
        }
        #endregion


        #region HEX userful

        /// <summary>
        /// Erases appPagesSum pages starting at appStartAddr, stepping the address by each page's
        /// size, and posts progress i*100/appPagesSum after page i. Example: 4 pages post 25, 50,
        /// 75 and 100, then a final 100. Erasing stops at the first page whose erase packet fails
        /// to send. When appAreaSize is 0, nothing is erased and the result is true.
        /// </summary>
        public bool apEraseAppArea()
        {
            UInt32 i = 0;
            UInt32 addr;

            bool bResult = true;

            if(m_Context!=null)
                m_Context.Post(spCbk, 0);
            if (appAreaSize > 0)
            {
                if (this.ispUnLock())
                {
                   
                    addr = appStartAddr;
                    while (i < appPagesSum)
                    {
                        if (!ispErasePage(addr))
                        {
                            bResult = false;
                            break;
                        }
                        // The address advances by the size of the page just erased, so pages of
                        // different sizes are walked correctly.
                        addr += pageSize[i];
                        i++;
                        if (m_Context != null)
                            m_Context.Post(spCbk, (int)(i * 100 / appPagesSum));
                    }
                }
                this.ispLock();
            }
            if(m_Context!=null)
                m_Context.Post(spCbk, 100);
            return bResult;
        }

        /// <summary>
        /// Erases whole pages from appStartAddr until their sizes add up to at least useArea bytes,
        /// so the last page may extend past useArea. Example: useArea 0x1800 with 0x800-byte pages
        /// erases three pages and posts 33, 66 and 100. A useArea of 0 erases nothing.
        /// </summary>
        public bool apEraseByUseArea(UInt32 useArea)
        {
            UInt32 pagei;
            UInt32 sumOps = 0;
            UInt32 addr;

            pagei = 0;

            bool bResult = true;

            if (m_Context != null)
                m_Context.Post(spCbk, 0);
            if (appAreaSize > 0)
            {
                if (this.ispUnLock())
                {

                    addr = appStartAddr;
                    while (sumOps < useArea)
                    {
                        if (!ispErasePage(addr))
                        {
                            bResult = false;
                            break;
                        }
                        sumOps += pageSize[pagei];
                        addr += pageSize[pagei];
                        pagei++;
                        if (m_Context != null)
                            m_Context.Post(spCbk, (int)(sumOps * 100 / useArea));
                    }
                }
                this.ispLock();
            }
            if(m_Context!=null)
                m_Context.Post(spCbk, 100);
            return bResult;
        }

        /// <summary>
        /// Same page walk as apEraseAppArea, over picPagesSum pages of picPageSize starting at
        /// pic_base_addr; with picPagesSum 0 nothing is erased.
        /// </summary>
        public bool apErasePicArea()
        {
            UInt32 i = 0;
            UInt32 addr;

            bool bResult = true;

            if(m_Context!=null)
                m_Context.Post(spCbk, 0);
            if (picPagesSum > 0)
            {
                if (this.ispUnLock())
                {
                    addr = pic_base_addr;
                    while (i < picPagesSum)
                    {
                        if (!ispErasePage(addr))
                        {
                            bResult = false;
                            break;
                        }
                        addr += picPageSize[i];
                        i++;
                        if (m_Context != null)
                            m_Context.Post(spCbk, (int)(i * 100 / picPagesSum));
                    }
                }
                this.ispLock();
            }
            if(m_Context!=null)
                m_Context.Post(spCbk, 100);
            return bResult;
        }

        /// <summary>
        /// Erases one page inside an unlock/lock pair; when the unlock succeeds, progress 100 is
        /// posted twice.
        /// </summary>
        public bool apErasePage(UInt32 addr)
        {
            bool bResult = true;

            if(m_Context!=null)
                m_Context.Post(spCbk, 0);
            if (this.ispUnLock())
            {
                if (!this.ispErasePage(addr))
                    bResult = false;
                if(m_Context!=null)
                    m_Context.Post(spCbk, 100);
            }
            this.ispLock();
            if(m_Context!=null)
                m_Context.Post(spCbk, 100);

            return bResult;
        }

        /// <summary>
        /// Reads the whole file, maps every byte through Transef.appCode, skips a leading header of
        /// sizeof(APPVerify) bytes, and writes the rest to appStartAddr in 1024-byte blocks, which
        /// ispWriteHuge splits further into 40-byte packets. Example: 5000 bytes after the header
        /// go out as four 1024-byte blocks and one 904-byte block, with progress 20, 40, 61, 81 and
        /// 100. A missing file gives false.
        /// </summary>
        public unsafe bool apInstallApp(string appPath)
        {
            UInt32 i = 0, coreWrite;             // self pagesize define
            bool bResult = true;
            byte[] buff=new byte[1024];

            if(m_Context!=null)
                m_Context.Post(spCbk, 0);
            if (File.Exists(appPath))
            {
                FileStream fs = File.Open(appPath, FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
                int totalSize = (int)fs.Length;
                byte[] appBuf = new byte[totalSize];
                fs.Read(appBuf, 0, totalSize);
                fs.Close();

                // change the app code
                for (UInt32 k = 0; k < totalSize; k++)
                {
                    // appCode is indexed by the byte value, so it needs 256 entries. The header
                    // bytes are mapped too, although only the bytes after the header are written.
                    appBuf[k] = Transef.appCode[appBuf[k]];
                }

                // File byte offset+i goes to appStartAddr+i, so flash addresses count from the
                // first byte after the header.
                UInt32 offset = (uint)sizeof(APPVerify);
                // If the file is shorter than the header, totalSize becomes negative, no block is
                // written and the result is true.
                totalSize = totalSize - (Int32)offset;
                if (this.ispUnLock())
                {
                    while (i < totalSize)
                    {
                        coreWrite = 1024;
                        if (i + coreWrite > totalSize)
                        {
                            coreWrite = (UInt32)(totalSize - i);
                        }

                        for (UInt32 k = 0; k < coreWrite; k++)
                        {
                            buff[k] = appBuf[offset + i + k];
                        }
                        if (!this.ispWriteHuge(this.appStartAddr + i, buff, coreWrite))
                        {
                            bResult = false;
                            break;
                        }
                        i += coreWrite;
                        if (m_Context != null)
                            m_Context.Post(spCbk, (int)(i * 100 / totalSize));
                    }
                    if(m_Context!=null)
                        m_Context.Post(spCbk, 100);
                }
                this.ispLock();
            }
            else
            {
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Copies size bytes from dat into a managed array, then writes them to startaddr in
        /// 1024-byte blocks, with progress after each, inside one unlock/lock pair. Unlike
        /// apInstallApp, it does no byte mapping and skips no header.
        /// </summary>
        public unsafe bool apInstall(UInt32 startaddr, void* dat, UInt32 size)
        {
            UInt32 i = 0, coreWrite;             // self pagesize define
            bool bResult = true;
            byte[] buff = new byte[1024];

            if (m_Context != null)
                m_Context.Post(spCbk, 0);

            UInt32 fs_len;
            Byte[] fs_dat;

            byte* pdat = (byte*)dat;
            fs_len = size;

            fs_dat = new byte[fs_len];
            for (UInt32 k = 0; k < fs_len; k++)
            {
                fs_dat[k] = *(pdat + k);
            }

            UInt32 j;
            if (this.ispUnLock())
            {
                while (i < fs_len)
                {
                    coreWrite = 1024;
                    if (i + coreWrite > fs_len)
                    {
                        coreWrite = fs_len - i;
                    }

                    for (j = 0; j < coreWrite; j++)
                    {
                        buff[j] = fs_dat[i + j];
                    }
                    if (!this.ispWriteHuge(startaddr + i, buff, coreWrite))
                    {
                        bResult = false;
                        break;
                    }
                    i += coreWrite;
                    if (m_Context != null)
                        m_Context.Post(spCbk, (int)(i * 100 / fs_len));
                }
                if (m_Context != null)
                    m_Context.Post(spCbk, 100);
            }
            this.ispLock();
            return bResult;
            
        }

        /// <summary>
        /// Same as apInstall, with the target fixed at pic_base_addr.
        /// </summary>
        public unsafe bool apInstallPic(void* dat, UInt32 size)
        {
            UInt32 i = 0, coreWrite;             // self pagesize define
            bool bResult = true;
            byte[] buff = new byte[1024];

            if (m_Context != null)
                m_Context.Post(spCbk, 0);

            UInt32 fs_len;
            Byte[] fs_dat;

            byte* pdat = (byte*)dat;
            fs_len = size;

            fs_dat = new byte[fs_len];
            for (UInt32 k = 0; k < fs_len; k++)
            {
                fs_dat[k] = *(pdat + k);
            }

            UInt32 j;
            if (this.ispUnLock())
            {
                while (i < fs_len)
                {
                    coreWrite = 1024;
                    if (i + coreWrite > fs_len)
                    {
                        coreWrite = fs_len - i;
                    }

                    for (j = 0; j < coreWrite; j++)
                    {
                        buff[j] = fs_dat[i + j];
                    }
                    if (!this.ispWriteHuge(this.pic_base_addr + i, buff, coreWrite))
                    {
                        bResult = false;
                        break;
                    }
                    i += coreWrite;
                    if (m_Context != null)
                        m_Context.Post(spCbk, (int)(i * 100 / fs_len));
                }
                if (m_Context != null)
                    m_Context.Post(spCbk, 100);
            }
            this.ispLock();
            return bResult;

        }

        /// <summary>
        /// Prepares the file exactly as apInstallApp does, mapping bytes through appCode and
        /// skipping the header. It then reads the same range back in 1024-byte blocks and compares
        /// byte by byte; the first mismatch or failed read ends with false. It does not unlock,
        /// since it issues only reads. A missing file gives false.
        /// </summary>
        public unsafe bool apVerifyApp(string appPath)
        {
            UInt32 i = 0, coreRead;             // self pagesize define
            bool bResult = true;
            byte[] buff = new byte[1024];

            if (m_Context != null)
                m_Context.Post(spCbk, 0);
            if (File.Exists(appPath))
            {
                FileStream fs = File.Open(appPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                int totalSize = (int)fs.Length;
                byte[] appBuf = new byte[totalSize];
                fs.Read(appBuf, 0, totalSize);
                fs.Close();

                // change the app code
                for (UInt32 k = 0; k < totalSize; k++)
                {
                    appBuf[k] = Transef.appCode[appBuf[k]];
                }

                UInt32 offset = (uint)sizeof(APPVerify);
                totalSize = totalSize - (Int32)offset;
                while (i < totalSize)
                {
                    coreRead = 1024;
                    if (i + coreRead > totalSize)
                    {
                        coreRead = (UInt32)(totalSize - i);
                    }

                    if (!this.ispReadHuge(this.appStartAddr + i, buff, coreRead))
                    {
                        bResult = false;
                        break;
                    }
                    else
                    {
                        bool bVerify = true;
                        for (UInt32 k = 0; k < coreRead; k++)
                        {
                            if (buff[k] != appBuf[offset + i + k])
                            {
                                bVerify = false;
                                break;
                            }
                        }
                        if(!bVerify)
                        {
                            bResult = false;
                            break;
                        }
                    }
                    i += coreRead;
                    if (m_Context != null)
                        m_Context.Post(spCbk, (int)(i * 100 / totalSize));
                }
            }
            else
            {
                bResult = false;
            }
            if (m_Context != null)
                m_Context.Post(spCbk, 100);
            return bResult;
        }

        /// <summary>
        /// Reads startaddr to startaddr+size back in 1024-byte blocks and compares them with the
        /// copy of dat. The first mismatch or failed read gives false, and progress follows the
        /// bytes compared.
        /// </summary>
        public unsafe bool apVerify(UInt32 startaddr, void* dat, UInt32 size)
        {
            UInt32 i = 0, coreRead;             // self pagesize define
            bool bResult = true;
            byte[] buff = new byte[1024];

            if (m_Context != null)
                m_Context.Post(spCbk, 0);

            UInt32 fs_len;
            Byte[] fs_dat;

            byte* pdat = (byte*)dat;
            fs_len = size;

            fs_dat = new byte[fs_len];
            for (UInt32 k = 0; k < fs_len; k++)
            {
                fs_dat[k] = *(pdat + k);
            }

            while (i < fs_len)
            {
                coreRead = 1024;
                if (i + coreRead > fs_len)
                {
                    coreRead = fs_len - i;
                }

                if (!this.ispReadHuge(startaddr + i, buff, coreRead))
                {
                    bResult = false;
                    break;
                }
                else
                {
                    bool bVerify = true;
                    for (UInt32 k = 0; k < coreRead; k++)
                    {
                        if (buff[k] != fs_dat[i + k])
                        {
                            bVerify = false;
                            break;
                        }
                    }
                    if (!bVerify)
                    {
                        bResult = false;
                        break;
                    }
                }
                i += coreRead;
                if (m_Context != null)
                    m_Context.Post(spCbk, (int)(i * 100 / fs_len));
            }
            if (m_Context != null)
                m_Context.Post(spCbk, 100);
            return bResult;
        }

        /// <summary>
        /// Same as apVerify, with the start fixed at pic_base_addr.
        /// </summary>
        public unsafe bool apVerifyPic( void* dat, UInt32 size)
        {
            UInt32 i = 0, coreRead;             // self pagesize define
            bool bResult = true;
            byte[] buff = new byte[1024];

            if (m_Context != null)
                m_Context.Post(spCbk, 0);

            UInt32 fs_len;
            Byte[] fs_dat;

            byte* pdat = (byte*)dat;
            fs_len = size;

            fs_dat = new byte[fs_len];
            for (UInt32 k = 0; k < fs_len; k++)
            {
                fs_dat[k] = *(pdat + k);
            }

            while (i < fs_len)
            {
                coreRead = 1024;
                if (i + coreRead > fs_len)
                {
                    coreRead = fs_len - i;
                }

                if (!this.ispReadHuge(this.pic_base_addr + i, buff, coreRead))
                {
                    bResult = false;
                    break;
                }
                else
                {
                    bool bVerify = true;
                    for (UInt32 k = 0; k < coreRead; k++)
                    {
                        if (buff[k] != fs_dat[i + k])
                        {
                            bVerify = false;
                            break;
                        }
                    }
                    if (!bVerify)
                    {
                        bResult = false;
                        break;
                    }
                }
                i += coreRead;
                if (m_Context != null)
                    m_Context.Post(spCbk, (int)(i * 100 / fs_len));
            }
            if (m_Context != null)
                m_Context.Post(spCbk, 100);
            return bResult;
        }

        /// <summary>
        /// Writes the word 0xfffffffe at appStartAddr+0xc00 and reads it back. True only when the
        /// unlock, the write send, the read and the comparison all succeed. The write goes out
        /// without confirmation, so only the read-back shows that it took effect.
        /// </summary>
        public unsafe bool apMarkVerifyOK()
        {
            bool bResult = false;

            UInt32 mark = 0xfffffffe;

            // mark as verfiy passthrough
            UInt32 rev = 0;
            if (this.ispUnLock())
            {
                if(this.ispWrite(appStartAddr+0xc00,&mark,4))
                {
                    if (this.ispRead(appStartAddr + 0xc00, &rev, 4))
                    {
                        if (rev == mark)
                        {
                            bResult = true;
                        }
                    }
                }
            }
            this.ispLock();
            return bResult;
        }
        #endregion

        #endregion
    }
}
