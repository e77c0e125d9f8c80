namespace AlgoRtcRh850Rv40F
{
    /// <summary>
    /// Status code response for RV40F Command execution.
    /// </summary>
    public enum Rh850Rv40StatusCode : uint
    {
        /* Specific success code  */
        STATUS_OK = 0x0000_0000,

        /* Specific error code(Packet transmit related error are 0x0081xxxx)  */
        ERROR_STATUS_PKT_SOD = 0x00810000,
        ERROR_STATUS_PKT_LEN = 0x00810100,
        ERROR_STATUS_PKT_RES = 0x00810200,
        ERROR_STATUS_PKT_STS = 0x00810400,
        ERROR_STATUS_PKT_SUM = 0x00810800,
        ERROR_STATUS_PKT_ETX = 0x00811000,
        ERROR_STATUS_PKT_ACK = 0x00818000,

        /* Specific error code(otther error are 0xXXXX0000)  */
        STATUS_HSL_TIMEOUT_ERROR = 0xE1000000,
        STATUS_HSH_TIMEOUT_ERROR = 0xE2000000,
        STATUS_BUFFER_SIZE_ERROR = 0xE3000000,
        STATUS_CRC_ERROR = 0xE4000000,
        STATUS_LEN_ERROR = 0xE5000000,
        STATUS_INVALID = 0xEE000000,
        STATUS_UNKNOWN_CMD_ERROR = 0xDEADC0DE,
    }
}
