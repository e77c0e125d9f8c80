/*
 * Holds the device and job settings for one RH850 RV40F run as a serializable set of public
 * properties. The constructor zeroes the numeric settings, clears the design and algorithm
 * references and sets all ICU flags to false except the erasable one. The array settings stay null
 * until a caller fills them.
 */
using AlgoSerialDesignRtcRh850Rv40F;

namespace AlgoRtcRh850Rv40F
{
    [System.Serializable]
    public class Rh850Rv40FParms
    {
        public Rv40AlgoVerifyModeSelection VerifyModeSelection;
        // Serial design
        public AlgoSerialDesignRh850Rv40F AlgoSerialDesignRh850Rv40F;
        #region Driver
        public int DutId { get; set; }
        public int JobProcess { get; set; }
        public bool IsDebug { get; set; }
        /// <summary>
        /// The power-up operation divides this by 1000 to get its core supply in volts, so 3300
        /// gives 3.3f. Left at the constructor's 0, it would request 0 V.
        /// </summary>
        public uint CoreVoltage { get; set; }
        public uint MaxSckFrequency { get; set; }
        public uint OscFrequency { get; set; }
        public uint CpuFrequency { get; set; }
        public byte[] DeviceType { get; set; }
        public byte[] DeviceName { get; set; }
        public byte[][] DeviceAreaSetup { get; set; }
        public long[] DeviceAreaStartAddress { get; set; }
        public uint HighestAddressForErasing { get; set; }
        public uint CodeFlashWriteUnit { get; set; }
        public uint DataFlashWriteUnit { get; set; }
        public bool SupportsIcuSlaveFunction { get; set; }
        public bool SupportsIcuMasterFunction { get; set; }
        public uint IcuSlaveAreaStartAddress { get; set; }
        public uint IcuSlaveAreaSize { get; set; }
        public bool IcuSlaveOptionByCommand { get; set; }
        public bool IcuSlaveAreaErasable { get; set; }

        public AlgoRh850Rv40F AlgoRef { get; set; }

        #endregion
        public Rh850Rv40FParms()
        {
            DutId = 0;
            JobProcess = 0;
            IsDebug = false;
            CoreVoltage = 0;
            MaxSckFrequency = 0;
            OscFrequency = 0;
            CpuFrequency = 0;
            AlgoSerialDesignRh850Rv40F = null;
            AlgoRef = null;
            SupportsIcuSlaveFunction = false;
            SupportsIcuMasterFunction = false;
            IcuSlaveAreaStartAddress = 0;
            IcuSlaveAreaSize = 0;
            IcuSlaveOptionByCommand = false;
            // Unlike the other ICU flags, this one starts as true.
            IcuSlaveAreaErasable = true;
        }
    }
}
