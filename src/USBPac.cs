using System;
using System.Runtime.InteropServices;

namespace MyHidUsb
{
    /// <summary>
    /// One 64-byte HID report: mark, command, data length, data, need-ack flag, checksum.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USBPac
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 59)]
        public struct Buffer
        {
            public byte FixedElementField;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Body
        {
            public byte command;
            public byte length;
            public Buffer buf;
        }

        public byte mark;
        public Body pac;
        public byte needAck;
        public byte checksum;
    }

    /// <summary>
    /// A queued copy of a received packet with the tick count of its arrival.
    /// </summary>
    public unsafe struct USBPacTime
    {
        public USBPac* pac;
        public int time;
    }
}
