namespace AlgoRtcRh850Rv40F
{
    /// <summary>
    /// ICU slave  mode.
    /// </summary>
    public enum IcuSlaveMode : byte
    {
        /// <summary>
        /// Values match the argument byte sent in the ICU_S_MODE_CHECK_CMD probe.
        /// </summary>
        Valid = 0x00,
        Invalid = 0xFF
    }
}
