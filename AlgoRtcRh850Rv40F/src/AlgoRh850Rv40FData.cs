using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoRtcRh850Rv40F
{
    public class AlgoRh850Rv40FData
    {
        public AlgoRh850Rv40F Ref;

        public AlgoRh850Rv40FData()
        {
            IsInitialized = false;
            Ref = null;
        }

        public bool IsInitialized { get; set; }

        public byte[] DeviceType { get; set; }
        public byte[] DeviceName { get; set; }
        public IdAuthMode ProtectionMode { get; set; }
        public byte ProtectionByte { get; set; }
        public IcuSlaveMode IcuSlaveMode { get; set; }
        public bool IcuSlaveAreaInitialized { get; set; }

        /// <summary>
        /// Init stores the owning algo and clears all device state before marking the object
        /// usable.
        /// </summary>
        public void Init(AlgoRh850Rv40F classRef)
        {
            Ref = classRef;

            Reset();

            IsInitialized = true;
        }

        /// <summary>
        /// After a reset, the ICU-S mode is Invalid, the slave area is uninitialized, protection is
        /// CmdProt with byte 0, and the type and name are null until they are read again.
        /// </summary>
        public void Reset()
        {
            IcuSlaveMode = IcuSlaveMode.Invalid;
            IcuSlaveAreaInitialized = false;
            ProtectionMode = IdAuthMode.CmdProt;
            ProtectionByte = 0;

            DeviceType = null;
            DeviceName = null;
        }
    }
}
