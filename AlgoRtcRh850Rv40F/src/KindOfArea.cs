namespace AlgoRtcRh850Rv40F
{
    /// <summary>
    /// Kind of areas. (Used in V850 V3 family)
    /// </summary>
    public enum KindOfArea : byte
    {
        /// <summary>
        /// Values are the byte codes of each area kind.
        /// </summary>
        CodeFlash = 0x00,
        Space = 0x01,
        UserBoot = 0x02,
        DataFlash = 0x03
    }
}
