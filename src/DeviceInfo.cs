using System;
using System.Runtime.InteropServices;

namespace MyHidUsb
{
    /// <summary>
    /// The memory map and USB IDs of a device, handed to USBHID.loadDeviceInfo.
    /// </summary>
    public static class DeviceInfo
    {
        public struct Info
        {
            public string name;
            public UInt16 usb_vid;
            public UInt16 usb_pid;
            public UInt32 romBaseAddr;
            public UInt32 appStartAddr;
            public UInt32 dfuCoreAddr;
            public UInt32 uqidAddr;
            public UInt32 markAddr;
            public UInt32 appAreaSize;
            public UInt32 appPagesSum;
            public UInt32 usr_obj_info_addr;
            public UInt32 picPagesSum;
            public UInt32 pic_base_addr;
            public byte minVersion;
            public GUID guid;
            public UInt32[] pageSize;
            public UInt32[] picPageSize;
        }
    }

    public struct GUID
    {
    }

    /// <summary>
    /// The 16-byte header at the start of an app file. It is skipped, not written to flash.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct APPVerify
    {
    }
}
