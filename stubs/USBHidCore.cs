// STAND-IN: the HID driver and the device's bootloader are not here, so this one class stands in
// for both. It holds one device with the fixed VID, PID, serial number and flash page size below,
// keeps its flash in memory, and answers the bootloader commands that USBHID sends. It is not the
// real driver and talks to no hardware.
using System;
using System.Collections.Generic;
using System.Threading;

namespace MyHidUsb
{
    public unsafe class USBHidCore
    {
        public const UInt16 VID = 0x1209;
        public const UInt16 PID = 0xB007;
        public const string SERIAL = "MYHID-0001";
        public const UInt32 PAGE_SIZE = 2048;

        private readonly object sync = new object();
        private readonly Queue<USBPac> replies = new Queue<USBPac>();
        private readonly Dictionary<UInt32, byte> flash = new Dictionary<UInt32, byte>();
        private UInt16 vid, pid;
        private bool opened, unlocked, readDisabled;
        private int stopReads;

        /// <summary>
        /// The stand-in has no driver version to check.
        /// </summary>
        public void DisableVersionCheck()
        {
        }

        public void Init(UInt16 vid, UInt16 pid)
        {
            this.vid = vid;
            this.pid = pid;
        }

        public UInt16 getUSbVid()
        {
            return vid;
        }

        public UInt16 getUSbPid()
        {
            return pid;
        }

        public bool isExist()
        {
            return vid == VID && pid == PID;
        }

        public bool Open()
        {
            lock (sync)
            {
                replies.Clear();
                opened = isExist();
                return opened;
            }
        }

        public bool Close()
        {
            lock (sync)
            {
                opened = false;
                replies.Clear();
                Monitor.PulseAll(sync);
                return true;
            }
        }

        /// <summary>
        /// The serial goes out as UTF-16 with a closing NUL; length counts bytes.
        /// </summary>
        public bool GetSerialNumberString(void* buffer, UInt32 length)
        {
            if (!opened || length < (SERIAL.Length + 1) * 2)
            {
                return false;
            }
            char* p = (char*)buffer;
            for (int i = 0; i < SERIAL.Length; i++)
            {
                p[i] = SERIAL[i];
            }
            p[SERIAL.Length] = '\0';
            return true;
        }

        /// <summary>
        /// Takes one packet and acts on its command. A device that is not open, or that is gone
        /// because Init was given other IDs, takes nothing.
        /// </summary>
        public bool Write(void* buf, UInt32 len, UInt32* written, int timeout)
        {
            lock (sync)
            {
                *written = 0;
                if (!opened || !isExist())
                {
                    return false;
                }
                USBPac pac = *(USBPac*)buf;
                *written = (UInt32)sizeof(USBPac);
                if (Transef.usb_decodeUsbPac(&pac))
                {
                    Execute(pac.pac.command, &pac.pac.buf.FixedElementField);
                }
                return true;
            }
        }

        /// <summary>
        /// Hands back the next reply. A timeout of 0 waits until a reply comes, StopRead is
        /// called or the device is closed.
        /// </summary>
        public bool Read(void* buf, UInt32 len, UInt32* read, int timeout)
        {
            lock (sync)
            {
                *read = 0;
                int stop = stopReads;
                int deadline = Environment.TickCount + timeout;
                while (opened && replies.Count == 0 && stop == stopReads)
                {
                    int left = deadline - Environment.TickCount;
                    if (timeout != 0 && left <= 0)
                    {
                        break;
                    }
                    Monitor.Wait(sync, timeout == 0 ? Timeout.Infinite : left);
                }
                if (!opened || replies.Count == 0)
                {
                    return false;
                }
                *(USBPac*)buf = replies.Dequeue();
                *read = (UInt32)sizeof(USBPac);
                return true;
            }
        }

        public void StopRead()
        {
            lock (sync)
            {
                stopReads++;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Writes finish at once here, so there is never one to cancel.
        /// </summary>
        public void StopWrite()
        {
        }

        private void Execute(byte command, byte* para)
        {
            UInt32 addr = *(UInt32*)para;
            switch ((HidCmd)command)
            {
                case HidCmd.CMD_ISP_ERASE:
                    if (unlocked)
                    {
                        UInt32 page = addr / PAGE_SIZE * PAGE_SIZE;
                        for (UInt32 a = page; a < page + PAGE_SIZE; a++)
                        {
                            flash.Remove(a);
                        }
                    }
                    break;
                case HidCmd.CMD_ISP_WRITE:
                    if (unlocked)
                    {
                        for (UInt32 i = 0; i < para[4]; i++)
                        {
                            flash[addr + i] = para[5 + i];
                        }
                    }
                    break;
                case HidCmd.CMD_ISP_READ:
                case HidCmd.CMD_ISP_READ_MORE:
                    bool more = (HidCmd)command == HidCmd.CMD_ISP_READ_MORE;
                    int size = more ? *(UInt16*)(para + 4) : para[4];
                    if (readDisabled)
                    {
                        Reply((byte)HidCmd.HID_CMD_CONFIRM_N, null, 0);
                        break;
                    }
                    int piece = more ? 40 : size;
                    byte* data = stackalloc byte[sizeof(USBPac.Buffer)];
                    for (int off = 0; off < size; off += piece)
                    {
                        int n = Math.Min(Math.Min(piece, size - off), sizeof(USBPac.Buffer));
                        for (int i = 0; i < n; i++)
                        {
                            byte b;
                            data[i] = flash.TryGetValue(addr + (UInt32)(off + i), out b) ? b : (byte)0xFF;
                        }
                        Reply(command, data, n);
                    }
                    break;
                case HidCmd.CMD_ISP_LOCK:
                case HidCmd.CMD_ISP_UNLOCK:
                    unlocked = (HidCmd)command == HidCmd.CMD_ISP_UNLOCK;
                    Reply((byte)HidCmd.HID_CMD_CONFIRM_Y, null, 0);
                    break;
                case HidCmd.CMD_ISP_READ_ENABLE:
                case HidCmd.CMD_ISP_READ_DISABLE:
                    readDisabled = (HidCmd)command == HidCmd.CMD_ISP_READ_DISABLE;
                    Reply((byte)HidCmd.HID_CMD_CONFIRM_Y, null, 0);
                    break;
                case HidCmd.CMD_LCD_TXT:
                    char[] text = new char[para[4]];
                    for (int i = 0; i < text.Length; i++)
                    {
                        text[i] = (char)para[5 + i];
                    }
                    Console.WriteLine("LCD ({0}, {1}): {2}", addr & 0xFFFF, addr >> 16, new string(text));
                    Reply((byte)HidCmd.HID_CMD_CONFIRM_Y, null, 0);
                    break;
                case HidCmd.CMD_LCD_CLEAR:
                    Console.WriteLine("LCD clear");
                    Reply((byte)HidCmd.HID_CMD_CONFIRM_Y, null, 0);
                    break;
                case HidCmd.CMD_RESET:
                    Console.WriteLine("device reset");
                    Reply((byte)HidCmd.HID_CMD_CONFIRM_Y, null, 0);
                    break;
                case HidCmd.CMD_INFU_STATE:
                    Reply((byte)HidCmd.HID_CMD_CONFIRM_Y, null, 0);
                    break;
                default:
                    Reply((byte)HidCmd.HID_CMD_CONFIRM_N, null, 0);
                    break;
            }
        }

        private void Reply(byte command, byte* data, int size)
        {
            USBPac pac;
            Transef.usb_encodeUsbPac(&pac, command, data, (byte)size, false);
            replies.Enqueue(pac);
            Monitor.PulseAll(sync);
        }
    }
}
