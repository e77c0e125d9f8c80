namespace AlgoRtcRh850Rv40F
{
    /// <summary>
    /// Enumeration of all headers in RPI file
    /// </summary>
    public enum RpiFileSections : byte
    {
        /// <summary>
        /// Section identifier bytes as they appear in an RPI file, numbered 0x10 to 0x15.
        /// </summary>
        HEADER = 0x10,
        FLASHDATA0 = 0x11,
        FLASHDATA1 = 0x12,
        FLASHOPTIONS = 0x13,
        LOCKBIT = 0x14,
        OTP = 0x15,
    }
}
