namespace PNGToMultiDPITIFF
{
    /// <summary>
    /// Win32 constants used by the classic (unthemed) drawing.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// System colour indices, as GetSysColorBrush takes them.
        /// </summary>
        internal enum COLOR
        {
            WINDOW = 5,
            HIGHLIGHT = 13
        }

        /// <summary>
        /// DrawEdge edge and border flags.
        /// </summary>
        internal enum EDGEBITS
        {
            BDR_SUNKENOUTER = 0x2,
            BDR_SUNKENINNER = 0x8,
            BF_RECT = 0xF,
            BF_ADJUST = 0x2000
        }
    }
}
