using System;

namespace MyHidUsb
{
    /// <summary>
    /// Packs and checks USB packets, and holds the byte map applied to app files.
    /// </summary>
    public static unsafe class Transef
    {
        private const byte MARK = 0x5A;

        /// <summary>
        /// Every byte of an app file is mapped through this table before it goes to flash. This
        /// map keeps each byte as it is; a device with its own map needs that table here.
        /// </summary>
        public static readonly byte[] appCode = new byte[256];

        static Transef()
        {
            for (int i = 0; i < 256; i++)
            {
                appCode[i] = (byte)i;
            }
        }

        /// <summary>
        /// The checksum is the low byte of the sum of every byte before it.
        /// </summary>
        private static byte usb_checksum(USBPac* p)
        {
            byte* b = (byte*)p;
            byte sum = 0;
            for (int i = 0; i < sizeof(USBPac) - 1; i++)
            {
                sum += b[i];
            }
            return sum;
        }

        public static void usb_encodeUsbPac(USBPac* p, byte command, void* para, byte paraSize, bool needAck)
        {
            Mem.memset(p, 0, sizeof(USBPac));
            p->mark = MARK;
            p->pac.command = command;
            p->pac.length = paraSize;
            Mem.memcpy(&p->pac.buf.FixedElementField, para, paraSize);
            p->needAck = (byte)(needAck ? 1 : 0);
            p->checksum = usb_checksum(p);
        }

        public static bool usb_decodeUsbPac(USBPac* p)
        {
            return p->mark == MARK && p->checksum == usb_checksum(p);
        }

        public static bool usb_decodeUsbPac(ref USBPac p)
        {
            fixed (USBPac* q = &p)
            {
                return usb_decodeUsbPac(q);
            }
        }
    }
}
