// Stand-in for the host program's base library (AlgoFoundation): job selections and shared constants.
namespace AlgoFoundation
{
    public static class AlgoConst
    {
        /// <summary>Default response timeout of a device command in ms.</summary>
        public const uint ResponseDefaultTimeout = 100;
    }

    /// <summary>What a driver job does with the regions' data.</summary>
    public enum JobProgVerifyProcess
    {
        ProgramOnly,
        VerifyOnly,
        ProgramVerify,
    }

    /// <summary>Whether the job erases the device first.</summary>
    public enum JobBceProcessErase
    {
        NoErase = 0,
        EraseOnly = 1,
    }
}
