/*
 * Erases an RH850 P1x-C device's flash block by block over the serial command channel, then clears
 * its configuration and re-enters programming mode when protection or ICU-S state calls for it.
 * Run walks the areas listed in the parameters and skips Space and UserBoot kinds. For each other
 * area it decodes the block size and block count from the area's setup bytes and sends one erase
 * command per block address. Data flash areas leave out their leading configuration-storage blocks
 * and, when ICU-S is valid, the ICU-S blocks. After the block erase, ID-auth protection, a nonzero
 * protection byte or an erased ICU-S region leads to a config clear followed by the
 * init-programming-mode run.
 */
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using ViperExceptions;

using AlgoFoundation;
using AlgoPhy;
using AlgoSerialDesignRtcRh850Rv40F;

using static AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F;

using DataIO.Logger;

namespace AlgoRtcRh850Rv40F.Rh850P1xC
{
    [Serializable]
    public class AlgoRh850P1CErase : IRun, IOperation
    {
        private Rh850Rv40FParms _params;
        private IAlgoFpgaApi _fpgaApi;
        private AlgoRh850Rv40FData _deviceData;
        private bool _enabled = true;
        private IRun _powerDown;
        private IRun _powerUp;
        /// <summary>
        /// Run only calls this when a config clear or an ICU-S region erase has happened, to reset
        /// the device.
        /// </summary>
        private IRun _initProgMode;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public bool Optional
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Erase"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }
        public AlgoRh850P1CErase(IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData,
            IRun powerDown, IRun powerUp, IRun initProgMode)
        {
            _fpgaApi = api;
            _params = parameters;
            _deviceData = deviceData;
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initProgMode = initProgMode;
        }

        public void Run()
        {
            Logger.Info(string.Format("DUT{0}: Erase ... ", _params.DutId));
            bool configClearIsRequired = false;
            bool deviceResetRequired = false;
            // Keeps the block size of the last area that was processed, which is later passed to
            // the ICU-S region erase; it stays 0 if every area is Space or UserBoot.
            UInt32 blockSize = 0;
            // Once set, it also stops the erase of every later area, because each block loop tests
            // it before its first iteration.
            bool highestAddressPassed = false;

            MbApiResponse response;

            // One buffer is reused for every erase command; each block's start address is written
            // big-endian at offset 0 and overwrites the previous one.
            byte[] payload = new byte[Rh850Rv40FConst.ADDRESS_PRM_LENGTH];

            for (int iArea = 0; iArea < _params.DeviceAreaStartAddress.Length; iArea++)
            {
                // Byte 0 of an area's setup holds its kind, offset 1 holds the big-endian block
                // size and offset 5 holds the block count.
                KindOfArea areaKind = (KindOfArea)_params.DeviceAreaSetup[iArea][0];
                if (areaKind != KindOfArea.Space && areaKind != KindOfArea.UserBoot)
                {
                    UInt32 addressCounter = (UInt32)_params.DeviceAreaStartAddress[iArea];
                    blockSize = Rh850Rv40FHelper.UintFromByteArrayBigEndian(_params.DeviceAreaSetup[iArea], 1);
                    UInt32 numberOfContinuousBlocks = Rh850Rv40FHelper.WordFromByteArrayBigEndian(_params.DeviceAreaSetup[iArea], 5);
                    if (areaKind == KindOfArea.DataFlash)
                    {
                        // The start moves forward by whole blocks and the count drops by the same
                        // number, so the erased range still ends at the area's end.
                        addressCounter = addressCounter + Rh850P1CConst.ERASE_COUNTER_STORAGE_BLOCK_CNT * blockSize;//Do not erase the position of user configuration block
                        numberOfContinuousBlocks = numberOfContinuousBlocks - Rh850P1CConst.ERASE_COUNTER_STORAGE_BLOCK_CNT;
                        if (_params.SupportsIcuSlaveFunction)
                        {
                          if (_deviceData.IcuSlaveMode == IcuSlaveMode.Valid)//ICU-S is enabled? Then do no erase the data flash area that belongs to ICU-S.
                            {
                                // Integer division turns the ICU-S byte size into blocks; for
                                // example, 0x8000 bytes with 0x40-byte blocks removes 512 blocks.
                                // The start is not moved, so these blocks are cut from the end of
                                // the area.
                                numberOfContinuousBlocks = numberOfContinuousBlocks - _params.IcuSlaveAreaSize / blockSize;
                            }
                        }
                    }

                    for (int iBlock = 0; iBlock < numberOfContinuousBlocks && !highestAddressPassed; iBlock++)
                    {
                        Rh850Rv40FHelper.ByteArrayFromUintBigEndian(addressCounter, ref payload, 0);
                        // Each block has its own 10 second timeout, and a failure aborts the erase
                        // with the failing block's start address in hex.
                        response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.ERASE_CMD, payload, (UInt32)payload.Length, TIMEOUT_10_SEC, false);

                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.STARTMODE_HANDSHAKE_ERROR, String.Format("DUT{0} {1} Blockstart=0x{2:X8}", _params.DutId, response.ResponseString, addressCounter));
                        }
                        // With a limit of 0x1000 and 0x400-byte blocks starting at 0, the counter
                        // reaches 0x1000 after four blocks, which is not above the limit, so the
                        // block at 0x1000 is still erased; the loop stops only after that block.
                        addressCounter = addressCounter + blockSize;

                        // Reaching the address limit ends the block erase of this and the later
                        // areas; the ICU-S erase, config clear and reset below still run.
                        highestAddressPassed = addressCounter > _params.HighestAddressForErasing;
                    }
                }
            }

            // Protection forces the config clear and reset even when no ICU-S region is erased.
            if (_deviceData.ProtectionMode == IdAuthMode.IdAuth || _deviceData.ProtectionByte != 0)
            {
                configClearIsRequired = true;
                deviceResetRequired = true;
            }

            if (_params.SupportsIcuSlaveFunction)
            {
                // The ICU-S region is erased only when it is valid and erasable, and only if the
                // customer did not select the ICU-S function or a config clear is already due.
                if (_deviceData.IcuSlaveMode == IcuSlaveMode.Valid && _params.IcuSlaveAreaErasable && (!_params.AlgoRef.IcuSlaveFunctionSelectedByCustomer || configClearIsRequired))
                {
                    Logger.Info(string.Format("DUT{0}: Erase ICU-S region.", _params.DutId));
                    response = _params.AlgoSerialDesignRh850Rv40F.EraseIcuSlaveRegion(_params.IcuSlaveAreaSize, blockSize, TIMEOUT_1_SEC);
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.STARTMODE_HANDSHAKE_ERROR, String.Format("DUT{0} {1}", _params.DutId, response.ResponseString));
                    }
                    configClearIsRequired = true;
                    deviceResetRequired = true;
                }
            }

            if (configClearIsRequired)
            {
                Logger.Info(string.Format("DUT{0}: Config Clear called.", _params.DutId));
                // Config clear sends no payload, hence the null buffer and zero length.
                response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.CONFIG_CLEAR_CMD, null, 0u, TIMEOUT_ERASE_OPERATION, false);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.STARTMODE_HANDSHAKE_ERROR, String.Format("DUT{0} {1}", _params.DutId, response.ResponseString));
                }
            }

            if (deviceResetRequired)
            {
                Logger.Info(string.Format("DUT{0}: Device Reset...", _params.DutId));
                _initProgMode.Run();

            }

        }

        /// <summary>
        /// Neither check reports any error; both always return false.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// The data and string exchange members have no behaviour here and always return null.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
