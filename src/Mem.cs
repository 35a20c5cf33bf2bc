/*
 * Copies, fills and compares n bytes one at a time from the lowest address up. An n of zero or
 * below leaves memory untouched, and then memcmp returns 0.
 */
namespace MyHidUsb
{
    /// <summary>
    /// Byte-wise memory helpers in the manner of the C runtime's.
    /// </summary>
    public static unsafe class Mem
    {
        public static void memcpy(void* dst, void* src, int n)
        {
            byte* d = (byte*)dst;
            byte* s = (byte*)src;
            for (int i = 0; i < n; i++)
            {
                d[i] = s[i];
            }
        }

        public static void memset(void* p, int value, int n)
        {
            byte* d = (byte*)p;
            for (int i = 0; i < n; i++)
            {
                d[i] = (byte)value;
            }
        }

        public static int memcmp(void* a, void* b, int n)
        {
            byte* pa = (byte*)a;
            byte* pb = (byte*)b;
            for (int i = 0; i < n; i++)
            {
                if (pa[i] != pb[i])
                {
                    // Bytes compare as unsigned, so 0x01 against 0xFF gives -254, and the sign
                    // tells which buffer is greater.
                    return pa[i] - pb[i];
                }
            }
            return 0;
        }
    }
}
