namespace MyHidUsb
{
    /// <summary>
    /// Command bytes of the bootloader protocol. Every one stays below 0x1C, because the reader
    /// thread queues only commands below 0x1C.
    /// </summary>
    public enum HidCmd : byte
    {
        HID_CMD_CONFIRM_Y = 0x01,
        HID_CMD_CONFIRM_N = 0x02,
        CMD_INFU_STATE = 0x03,
        CMD_ISP_LOCK = 0x04,
        CMD_ISP_UNLOCK = 0x05,
        CMD_ISP_READ_ENABLE = 0x06,
        CMD_ISP_READ_DISABLE = 0x07,
        CMD_ISP_ERASE = 0x08,
        CMD_ISP_WRITE = 0x09,
        CMD_ISP_READ = 0x0A,
        CMD_ISP_READ_MORE = 0x0B,
        CMD_LCD_TXT = 0x0C,
        CMD_LCD_CLEAR = 0x0D,
        CMD_RESET = 0x0E,
    }
}
