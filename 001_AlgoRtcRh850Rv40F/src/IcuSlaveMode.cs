namespace AlgoRtcRh850Rv40F
{
    /// <summary>
    /// ICU slave  mode.
    /// </summary>
    public enum IcuSlaveMode : byte
    {
        /// <summary>
        /// Values match the argument byte sent in the GET_ICU_SLAVE_OPERATION_MODE probe.
        /// </summary>
        Valid = 0x00,
        Invalid = 0xFF
    }
}
