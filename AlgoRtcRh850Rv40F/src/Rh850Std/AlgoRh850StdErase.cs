using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

using static AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F;


namespace AlgoRtcRh850Rv40F.Rh850Std
{
    [Serializable]
    public class AlgoRh850StdErase : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        // parameters
        private Rh850Rv40FParms _params;
        // API object (Fpga Driver)
        private IAlgoFpgaApi _fpgaApi;

        private AlgoRh850Rv40FData _deviceData;

        private IRun _powerDown;
        private IRun _powerUp;
        private IRun _initProgMode;


        // Required by IOperation
        private bool _enabled = true;

        /// <summary>
        /// Indicates if the operation is enabled or not.
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }


        // Required by IOperation
        /// <summary>
        /// True if this operation is optional.
        /// </summary>
        public bool Optional => true;
        // Required by IOperation
        /// <summary>
        /// The display name of this operation.
        /// </summary>
        public string Name => "Erase";
        // Required by IOperation
        /// <summary>
        /// Flag determining whether this operation modifies the device.
        /// Only blank check may have this to false, so it is the default.
        /// </summary>
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        /// <summary>
        /// Constructor
        /// Setting of local struct.
        /// </summary>
        public AlgoRh850StdErase(IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData, IRun powerDown, IRun powerUp, IRun initProgMode)
        {
            _fpgaApi = api;
            _params = parameters;
            _deviceData = deviceData;
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initProgMode = initProgMode;
        }

        /// <summary>
        /// Default implementation of the Erase call.
        /// 
        /// Note: 
        ///     - we ned no check of halted target to perform memory spaces erasing, since area is know and can be configured directly within the DeviceDataSetup vector
        ///     - configuration area is disjoint from data area, i.e. we can erase data area and configuration as needed
        /// </summary>
        public void Run()
        {
            Logger.Info($"DUT{_params.DutId}: Erase ... ");
            var doConfigClear = false;
            var doDeviceReset = false;
            uint sizeOfBlock = 0;
            var highestAddressPassed = false;

            byte[] cmdParams = new byte[Rh850Rv40FConst.ADDRESS_PRM_LENGTH];

            AlgoPhy.MbApiResponse rsp;

            for (int k = 0; k < _params.DeviceAreaStartAddress.Length; k++)
            {
                // Byte 0 of each area setup gives the area kind. Entries of kind Space are
                // skipped, so absent areas cost no erase commands.
                KindOfArea area = (KindOfArea)_params.DeviceAreaSetup[k][0];

                // erase all blocks of code flash areas: flash 1, 2, 3, 4, data flash or ICU-S.
                if (area != KindOfArea.Space)
                {
                    uint startaddr = (uint)_params.DeviceAreaStartAddress[k];
                    // The size is used both as the address step and as the divisor for ICU-S
                    // blocks. Its last value also carries over to the ICU-S erase call below.
                    sizeOfBlock = Rh850Rv40FHelper.UintFromByteArrayBigEndian(_params.DeviceAreaSetup[k], 1);
                    uint numOfBlock = Rh850Rv40FHelper.WordFromByteArrayBigEndian(_params.DeviceAreaSetup[k], 5);

                    // In ICU-S mode, the highest block (2k) must be "protected" for that mode.
                    if (area == KindOfArea.DataFlash && _params.SupportsIcuSlaveFunction
                                                     && _deviceData.IcuSlaveMode == IcuSlaveMode.Valid)
                    {
                        // exclude the blocks of the ICU-S area from the block erase loop
                        numOfBlock -= _params.IcuSlaveAreaSize / sizeOfBlock;
                    }

                    // block erase
                    for (int i = 0; i < numOfBlock && !highestAddressPassed; i++)
                    {
                        // address of the block that will be erased
                        Rh850Rv40FHelper.ByteArrayFromUintBigEndian(startaddr, ref cmdParams);
                        // Each block start is sent big-endian in the 4-byte parameter with a 10 s
                        // timeout. Any failure aborts the whole erase, naming the block address.
                        rsp = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.ERASE_CMD, cmdParams, Rh850Rv40FConst.ADDRESS_PRM_LENGTH, TIMEOUT_10_SEC, false, null, 0);
                        if (rsp.Fail) throw new ViperException(ErrorCodes.HardwareError, $"DUT{_params.DutId} {rsp.ResponseString} Blockstart=0x{startaddr:X8}");

                        // increase start address ("pointer") to the next block
                        startaddr += sizeOfBlock;

                        // stop erasing "later than" HighestAddress; the steps after the block erase still run
                        highestAddressPassed = startaddr > _params.HighestAddressForErasing;
                    }
                }
            }

            // config clear depending on protection mode and protection byte
            if (_deviceData.ProtectionMode == IdAuthMode.IdAuth || _deviceData.ProtectionByte != 0)
            {
                doConfigClear = true;
                doDeviceReset = true;
            }

            // The ICU-S erase requires the Valid ICU-S mode and an erasable area. It runs when the
            // customer data does not select ICU-S, or when a config clear is pending anyway.
            if (_params.SupportsIcuSlaveFunction  && _deviceData.IcuSlaveMode == IcuSlaveMode.Valid)
                if (_params.IcuSlaveAreaErasable)
                if (!_params.AlgoRef.IcuSlaveFunctionSelectedByCustomer || doConfigClear)
            {
                Logger.Info($"DUT{_params.DutId}: Erase ICU-S region.");
                rsp = _params.AlgoSerialDesignRh850Rv40F.EraseIcuSlaveRegion(_params.IcuSlaveAreaSize, sizeOfBlock);
                if (rsp.Fail) throw new ViperException(ErrorCodes.HardwareError, $"DUT{_params.DutId} {rsp.ResponseString}");
                // since "erase icu-s" erases config space and data flash block, we initiate device reset with option settings re-initialization
                doConfigClear = true;
                doDeviceReset = true;
            }

            if (doConfigClear)
            {
                Logger.Info($"DUT{_params.DutId}: Config Clear called.");
                var buf = new byte[32];
                // read
                rsp = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.OPTION_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, buf, 32);
                if (rsp.Fail) throw new ViperException(ErrorCodes.HardwareError, $"DUT{_params.DutId} {rsp.ResponseString}");

                rsp = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.CONFIG_CLEAR_CMD, null, 0, TIMEOUT_ERASE_OPERATION, false, null, 0);
                if (rsp.Fail) throw new ViperException(ErrorCodes.HardwareError, $"DUT{_params.DutId} {rsp.ResponseString}");
                // check
                rsp = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.OPTION_SET_CMD, buf, 32, TIMEOUT_1_SEC, false, null, 0);
                if (rsp.Fail) throw new ViperException(ErrorCodes.HardwareError, $"DUT{_params.DutId} {rsp.ResponseString}");

            }

            if (doDeviceReset)
            {
                Logger.Info($"DUT{_params.DutId}: Device Reset...");
                // Re-running device initialisation brings the target back into programming mode
                // with the cleared option settings in effect.
                _initProgMode.Run();
            }
        }

        // This operation doesn't test, because it is implicitly done within the process execution.
        // Required by IOperation
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Always false: this operation reports no validation findings of its own.
            return false;
        }

        // Required by IOperation
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Not used, so currently just a stub.
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }
        /// <summary>
        /// Not used, so currently just a stub.
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }
        /// <summary>
        /// Not used, so currently just a stub.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }
        /// <summary>
        /// Not used, so currently just a stub.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return null;
        }
    }
}
