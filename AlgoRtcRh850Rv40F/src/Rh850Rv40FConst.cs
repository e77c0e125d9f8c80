/*
 * Collects numeric constants for the RV40F serial protocol: reply and parameter lengths, bit masks
 * for device-type and protection bytes, offsets into a configuration-area image, and option-byte
 * positions.
 */
namespace AlgoRtcRh850Rv40F
{
    /// <summary>
    /// MB - RV40F constants
    /// </summary> 
    public static class Rh850Rv40FConst
    {
        public const byte RV40F_BLANKSTATE = 0xFF;

        public const uint DATA_PACKET_MAX_SIZE_1KB = 0x400;

        /* Device type length */
        public const uint DEVICE_TYPE_LENGTH = 24;
        /// <summary>
        /// Together with DEVICE_NAME_LENGTH, 8 + 16 = 24, equal to DEVICE_TYPE_LENGTH.
        /// </summary>
        public const uint DEVICE_TYPE_CODE_LENGTH = 8;
        public const uint DEVICE_NAME_LENGTH = 16;

        /* Device information */
        public const uint DEVICE_AREA_COUNT = 6;
        public const uint DEVICE_AREA_INFO_LENGTH = 7;

        /// <summary>
        /// Two 4-byte big-endian values: the OSC and CPU frequencies sent with FREQUENCY_SET_CMD,
        /// and the CPU and COM clocks it returns.
        /// </summary>
        public const uint FREQ_INFO_LENGTH = 8;

        public const uint SIGNATURE_LENGTH = 58;

        /* ID command */
        public const uint ID_CODE_LENGTH = 16;

        /* Extended option setting command */
        public const uint EXTENDED_OPTION2_SET_CMD_PRM_LENGTH = 15;
        /// <summary>
        /// Upper and lower nibble of the same byte.
        /// </summary>
        public const uint DEVICE_TYPE1_DEVICE_CODE_MSK = 0xF0;
        public const uint DEVICE_TYPE1_CUSTOM_CODE_MSK = 0x0F;

        public const uint DEVICE_TYPE2_BOOT_REV_MSK = 0xF0;

        public const uint DEVICE_TYPE7_ICUS_1K_MSK = 0x01;
        public const uint DEVICE_TYPE7_ICUM_MSK = 0x02;
        public const uint DEVICE_TYPE7_ICUS_2K_MSK = 0x04;
        public const uint DEVICE_TYPE7_ICUS_OPT_CMD_MSK = 0x08;
        public const uint DEVICE_TYPE7_ICUS_NO_ERASE_CMD_MSK = 0x20;

        /* Protection mode */
        public const byte PROT_BYTE_READPROT_MSK = 0x80;
        /// <summary>
        /// With the read mask, the four protection masks cover all eight bits without overlap: 0x80
        /// | 0x40 | 0x20 | 0x1F = 0xFF.
        /// </summary>
        public const byte PROT_BYTE_PROGPROT_MSK = 0x40;
        public const byte PROT_BYTE_ERASPROT_MSK = 0x20;
        public const byte PROT_BYTE_RESERVED_MSK = 0x1F;

        /* Configuration Area programming */
        public const uint CFG_AREA_START_IN_IMAGE = 0xF00000;
        /// <summary>
        /// 5 * 1024 = 5120 = 0x1400 bytes, so every offset below, up to IDSEL_OFFSET at 0x13FF,
        /// lies inside this area.
        /// </summary>
        public const uint CFG_AREA_SIZE = 5 * 1024;
        public const uint ADDRESS_PRM_LENGTH = 4;
        // Lock bit and OTP area for P3xC Type1/Type2 device
        public const uint LOCK_BIT_OFFSET = 0x1000;
        public const uint OTP_BIT_OFFSET = 0x1100;
        // Lock bit and OTP area for another device
        public const uint ID_OFFSET = 0x1200;
        /// <summary>
        /// ID, CFPW and DFPW start 0x20 = 32 bytes apart, the P1C ID code length.
        /// </summary>
        public const uint CFPW_OFFSET = 0x1220;
        public const uint DFPW_OFFSET = 0x1240;
        /// <summary>
        /// ICU_S, ID_AUTH and SPD occupy consecutive single bytes.
        /// </summary>
        public const uint ICU_S_OFFSET = 0x13F0;
        public const uint ID_AUTH_OFFSET = 0x13F1;
        public const uint SPD_OFFSET = 0x13F2;
        public const uint IDSEL_OFFSET = 0x13FF;

        public const uint USER_BOOT_START_ADDR = 0x1000000;
        //Option Byte
        public const uint OPBT_OFFSET = 0x28;
        public const uint OPBT_LENGTH = 4;
        /// <summary>
        /// Sixteen 4-byte option words, from OPBT0 at 0x28 to OPBT15 at 0x64, make 16 × 4 = 64
        /// bytes.
        /// </summary>
        public const uint OPBT_AREA_LENGTH = 64;
        public const uint OPBT0_OFFSET = 0x28;
        public const uint OPBT1_OFFSET = 0x2C;
        public const uint OPBT2_OFFSET = 0x30;
        public const uint OPBT3_OFFSET = 0x34;
        public const uint OPBT4_OFFSET = 0x38;
        public const uint OPBT5_OFFSET = 0x3C;
        public const uint OPBT6_OFFSET = 0x40;
        public const uint OPBT7_OFFSET = 0x44;
        public const uint OPBT8_OFFSET = 0x48;
        public const uint OPBT9_OFFSET = 0x4C;
        public const uint OPBT10_OFFSET = 0x50;
        public const uint OPBT11_OFFSET = 0x54;
        public const uint OPBT12_OFFSET = 0x58;
        public const uint OPBT13_OFFSET = 0x5C;
        public const uint OPBT14_OFFSET = 0x60;
        public const uint OPBT15_OFFSET = 0x64;

        //Security Setting
        public const uint LB_LENGTH = 98;

        /* Lock bit offset */
        public const uint CFL2_LB_BYTE_OFFSET = 0x41;
        public const uint UBLB__LB_BYTE_OFFSET = 0x0061;

        public const uint CRC32_MPEG2_1KB_FF = 0xD000A3E2;
        public const uint CRC32_MPEG2_2KB_FF = 0x01745503;
    }
}
