namespace AlgoRtcRh850Rv40F.Rh850P1xC
{
    /// <summary>
    /// P1xC-specific sizes, which differ from the shared Rh850Rv40FConst values (ID codes are 32
    /// bytes here, 16 there).
    /// </summary>
    internal class Rh850P1CConst
    {
        /// <summary>
        /// Length of each of CFID, DFID and the serial password; the FLASH_ID_CHECK_CMD payload is
        /// twice this plus one.
        /// </summary>
        public const uint ID_CODE_LENGTH = 32;
        public const uint SIGNATURE_LENGTH = 72;
        public const uint DEVICE_AREA_COUNT = 8;
        public const uint ERASE_COUNTER_STORAGE_BLOCK_CNT = 11;

        public const uint CFG_AREA_START_IN_CH = 0xFF00000;
        public const uint CFG_AREA_SIZE_IN_CH = 0x100000;
        public const uint CFG_DATA_OFFSET_IN_CH = 0x40;
        public const uint RST_VCT_OFFSET_IN_CH = 0x60;
        public const uint CFG_DATA_SIZE_IN_CH = 192;
        public const uint OTPF_OFFSET_IN_CH = 0x1000;
        public const uint LBF_OFFSET_IN_CH = 0x2000;
    }
}
