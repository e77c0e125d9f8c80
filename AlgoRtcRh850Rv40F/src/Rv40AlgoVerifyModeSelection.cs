using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoSerialDesignRtcRh850Rv40F;
using DataIO.Logger;
using System.ComponentModel;
using System.Linq;
using ViperExceptions;

namespace AlgoRtcRh850Rv40F
{
    /// <summary>
    /// Some enumerations available for configuration
    /// </summary>
    public enum Rv40AlgoVerifyModeSelection
    {
        /// <summary>
        /// First PC side performs CRC for given data and afterwards requests MCU to compare given raw data with transmitted data. Reply CRC32 in MPEG-2 format.
        /// </summary>
        [Description("CRC32")]
        Crc32,
        /// <summary>
        /// PC side sends raw data from HEX-image file to MCU. There MCU verify 1KB product data (by part, 256 byte at once) with raw data (MPEG2) (DEVICE_DATA_VERIFY). 
        /// Only if one of compares fails, report error. If verify ok move read pointer to next verification. Reply CRC32 in MPEG-2 format.
        /// </summary>
        [Description("DATA")]
        Data,
    }
}
