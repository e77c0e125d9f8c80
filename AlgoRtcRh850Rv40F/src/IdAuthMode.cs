namespace AlgoRtcRh850Rv40F
{
    /// <summary>
    /// Id Auth modes.
    /// </summary>
    public enum IdAuthMode : byte
    {
        /// <summary>
        /// Compared against the first byte of the ID_AUTH_MODE_GET_CMD reply; only 0x00 triggers
        /// password entry.
        /// </summary>
        IdAuth = 0x00,
        Incomplete = 0x55,
        CmdProt = 0xFF
    }
}
