using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoSerialDesignRtcRh850Rv40F;
using ViperExceptions;
using static AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F;

namespace AlgoRtcRh850Rv40F
{
    /// <summary>
    /// This class represents a flash block or a complete flash.
    /// </summary>
    public class AlgoRh850Rv40FFlash : MemoryRegionV4
    {
        public AlgoRh850Rv40FFlash(string name, long memoryMapOffset, long numSlices, long sliceSizeBytes, 
                                    IDictionary<string, string> regionFeature, IAlgoFpgaApi api,
                                    Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData)

            : base(name, numSlices, sliceSizeBytes, 0L, 0xFF, sliceSizeBytes, false, 
                  memoryMapOffset, regionFeature)
        {
            Operations.Add(new AlgoRh850Rv40FWriteFlash(api, parameters, deviceData, sliceSizeBytes));
            Operations.Add(new AlgoRh850Rv40FReadFlash(api, parameters, deviceData, sliceSizeBytes));
            Operations.Add(new AlgoRh850Rv40FVerifyFlash(api, parameters, deviceData, sliceSizeBytes));
        }

        [Serializable]
        public class AlgoRh850Rv40FWriteFlash : IConsumeDataV3
        {
            private Rh850Rv40FParms _params;
            private IAlgoFpgaApi _fpgaApi;
            private AlgoRh850Rv40FData _deviceData;
            private IMemoryRegion _currentRegion;
            private uint _inputDataLength;
            private uint _deviceStartAddress;
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            public long SliceSize { get; set; }
            private bool _enabled = true;

            public AlgoRh850Rv40FWriteFlash(IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData,
                        long pageSize)
            {
                _params = parameters;
                _deviceData = deviceData;
                _fpgaApi = api;
                SliceSize = pageSize;
            }
            
            #region ISliceOperation

            public void BeginWrite(IMultiSlice slice)
            {
                uint deviceStatus = 0;
                // Slice indices are turned into a byte address and length by multiplying with
                // SliceSize; e.g. offset 4, 2 slices of 0x400 give start 0x1000, length 0x800. The
                // uint casts silently truncate values above 4 GB.
                _inputDataLength = (uint)(slice.NumberOfSlices * SliceSize);
                _deviceStartAddress = (uint)(slice.SliceOffset * SliceSize);

                Rh850Rv40FHelper.WriteDebugLine(
                    $"DUT{_params.DutId}: Entering BeginWrite (Program): start addr 0x{_deviceStartAddress:X}, length 0x{_inputDataLength:X}");

                // Any region whose name does not contain "ICU-S" goes through the DMA path. That
                // path only starts the transfer here, and EndWrite collects the device status.
                if (!_currentRegion.Name.Contains("ICU-S"))
                {
                    _params.AlgoSerialDesignRh850Rv40F.StartWriteFlashDma(
                        AlgoSerialDesignRh850Rv40F.DeviceCommands.PROGRAM_CMD, _deviceStartAddress, _inputDataLength);
                }
                else
                {
                    // No programming happens for the ICU-S region when the mode is 0. The slice is
                    // skipped silently, with no exception.
                    if (_deviceData.IcuSlaveMode != 0)
                    {
                        // In Invalid mode, programming is allowed only when the customer has not
                        // selected the ICU-S function, or when the slice covers the whole ICU-S
                        // area.
                        if (_deviceData.IcuSlaveMode != IcuSlaveMode.Invalid
                            || !_params.AlgoRef.IcuSlaveFunctionSelectedByCustomer
                            || _inputDataLength == _params.IcuSlaveAreaSize)
                        {
                            Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: ICU-S area programming...");

                            // The ICU-S area is programmed synchronously, without DMA, so the
                            // status is checked right here and EndWrite has nothing to wait for.
                            deviceStatus = _params.AlgoSerialDesignRh850Rv40F.ProgramFlashNoDma(
                                AlgoSerialDesignRh850Rv40F.DeviceCommands.PROGRAM_CMD, _deviceStartAddress,
                                _inputDataLength, slice.Data);
                            // A nonzero return is a device status code, not a CRC. It is reported
                            // by its Rh850Rv40StatusCode name.
                            if (deviceStatus != 0)
                            {
                                throw new ViperException(ErrorCodes.FlashProgram,
                                    $"DUT{_params.DutId}: Program Flash failed with error {Enum.GetName(typeof(Rh850Rv40StatusCode), deviceStatus)} (0x{deviceStatus:X}) in address range 0x{_deviceStartAddress:X}-0x{_deviceStartAddress + _inputDataLength - 1:X}.");
                            }

                            // The area counts as initialized only after one write of exactly
                            // IcuSlaveAreaSize bytes. Partial writes never set the flag.
                            if (_inputDataLength == _params.IcuSlaveAreaSize)
                            {
                                _deviceData.IcuSlaveAreaInitialized = true;
                            }
                        }
                    }
                }

                Rh850Rv40FHelper.WriteDebugLine(
                    $"DUT{_params.DutId}: Leaving BeginWrite (Program): start addr 0x{_deviceStartAddress:X}, length 0x{_inputDataLength:X}");
            }

            public void EndWrite(IMultiSlice slice)
            {
                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Entering EndWrite (Program).");

                // This waits for the DMA program started in BeginWrite, so BeginWrite and EndWrite
                // must be called as a pair for every slice.
                if (!_currentRegion.Name.Contains("ICU-S"))
                {
                    uint deviceStatus = _params.AlgoSerialDesignRh850Rv40F.MbWait4CommandExecution();
                    if (deviceStatus != 0)
                    {
                        throw new ViperException(ErrorCodes.FlashProgram,
                            $"DUT{_params.DutId}: Program Flash failed with error {Enum.GetName(typeof(Rh850Rv40StatusCode), deviceStatus)} (0x{deviceStatus:X}) in address range 0x{_deviceStartAddress:X}-0x{_deviceStartAddress + _inputDataLength - 1:X}.");
                    }
                }

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Leaving EndWrite (Program)");
            }

            // ReSharper disable once UnusedParameter.Global
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                // BeginRange must be called before BeginWrite or Read, because those dereference
                // _currentRegion.
                _currentRegion = region;
                Rh850Rv40FHelper.WriteDebugLine(
                    $"DUT{_params.DutId}: Entering BeginRange (Program): range Start=0x{(uint)(startSliceIndex * SliceSize):X}");
            }

            // ReSharper disable once UnusedParameter.Global
            public void EndRange(int[] rangeCrc)
            {
            }

            /// <summary>
            /// Always reports false, with no validation errors added.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }
            #endregion

            #region ISliceOperation2

            public bool Optional => false;

            public bool Enabled
            {
                get => _enabled;
                set => _enabled = value;
            }

            public string Name => "Program";

            public bool ModifiesDevice => true;

            #endregion

            #region ITest

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }
            #endregion

            #region IDecayingHttpResource

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }
            #endregion
        }

        [Serializable]
        public class AlgoRh850Rv40FVerifyFlash : IConsumeDataV3
        {
            private Rh850Rv40FParms _params;
            private IAlgoFpgaApi _fpgaApi;
            private AlgoRh850Rv40FData _deviceData;
            private IMemoryRegion _currentRegion;
            private uint _deviceStartAddress;
            private uint _inputDataLength;
            private uint _rangeStartAddress;
            private uint _rangeCrc;
            private uint _totalNrOfSlicesInRange;
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            public long SliceSize { get; set; }
            private bool _enabled = true;

            public AlgoRh850Rv40FVerifyFlash(IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData,
                        long pageSize)
            {
                _params = parameters;
                _deviceData = deviceData;
                _fpgaApi = api;
                SliceSize = pageSize;
            }
            #region ISliceOperation

            public void BeginWrite(IMultiSlice slice)
            {
                _inputDataLength = (uint)(slice.NumberOfSlices * SliceSize);
                _deviceStartAddress = (uint)(slice.SliceOffset * SliceSize);
                // This accumulates across slices so that EndRange can compute the range end.
                // BeginRange resets it to zero.
                _totalNrOfSlicesInRange += (uint)slice.NumberOfSlices;

                Rh850Rv40FHelper.WriteDebugLine(
                    $"DUT{_params.DutId}: Entering BeginWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLength:X}");

                // A data flash write unit of 16 selects the 4-byte extended verify command. Any
                // other value uses the plain verify command.
                AlgoSerialDesignRh850Rv40F.DeviceCommands command = _params.DataFlashWriteUnit == 16 ?
                                    AlgoSerialDesignRh850Rv40F.DeviceCommands.EXTENDED_READ_CMD :
                                    AlgoSerialDesignRh850Rv40F.DeviceCommands.READ_CMD;

                if (!_currentRegion.Name.Contains("ICU-S"))
                {
                    // The fast paths need the start address and the length both to be multiples of
                    // 1024. For example, start 0x800 with length 0x400 qualifies, but start 0x200
                    // falls back to the byte-wise StartVerifyFlashDma.
                    if ((_deviceStartAddress % Rh850Rv40FConst.DATA_PACKET_MAX_SIZE_1KB == 0) && (_inputDataLength % Rh850Rv40FConst.DATA_PACKET_MAX_SIZE_1KB == 0))
                    {
                        if (_params.VerifyModeSelection == Rv40AlgoVerifyModeSelection.Crc32)
                        {
                            // In CRC32 mode the hardware folds the slice into _rangeCrc, and the
                            // updated value comes back in EndWrite through the ref argument.
                            _params.AlgoSerialDesignRh850Rv40F.StartCrcCalcDma(
                                _rangeCrc, _inputDataLength);
                        }
                        else
                        {
                            // In word-by-word mode on aligned data, the VERIFY_CMD command is
                            // streamed instead of the verify command.
                            _params.AlgoSerialDesignRh850Rv40F.StartWriteFlashDma(
                                AlgoSerialDesignRh850Rv40F.DeviceCommands.VERIFY_CMD, 
                                _deviceStartAddress, _inputDataLength);
                        }
                    }
                    else
                    {
                        _params.AlgoSerialDesignRh850Rv40F.StartVerifyFlashDma(
                            command, _deviceStartAddress, _inputDataLength);
                    }
                }
                else
                {
                    // When the mode is 0, the ICU-S slice is not verified and no error is raised.
                    // This matches the program path.
                    if (_deviceData.IcuSlaveMode != 0)
                    {
                        if (_deviceData.IcuSlaveMode != IcuSlaveMode.Invalid
                            || !_params.AlgoRef.IcuSlaveFunctionSelectedByCustomer
                            || _inputDataLength == _params.IcuSlaveAreaSize)
                        {
                            if ((_params.VerifyModeSelection == Rv40AlgoVerifyModeSelection.Crc32)
                                && (_deviceStartAddress % Rh850Rv40FConst.DATA_PACKET_MAX_SIZE_1KB == 0) && (_inputDataLength % Rh850Rv40FConst.DATA_PACKET_MAX_SIZE_1KB == 0))
                            {
                                // A software CRC is built over this slice alone, seeded like the
                                // device CRC. It is then compared with the device CRC of the same
                                // slice.
                                _rangeCrc = 0xffffffff;
                                for (int  i = 0; i < _inputDataLength; i++)
                                {
                                    _rangeCrc = Rh850Rv40FHelper.UpdateCrc(_rangeCrc,
                                                                Convert.ToChar(slice.Data[i]));
                                }
                                // The end address is inclusive: start 0x1000 with length 0x400
                                // asks for 0x1000-0x13FF.
                                uint deviceCrc = GetDeviceCrc32(_deviceStartAddress,
                                    _deviceStartAddress + _inputDataLength - 1);

                                if (_rangeCrc != deviceCrc)
                                {
                                    throw new ViperException(ErrorCodes.FlashVerification,
                                        $"DUT{_params.DutId}: CRC32-Verify failed in address range 0x{_deviceStartAddress:X}-0x{_deviceStartAddress + _inputDataLength - 1:X}.");
                                }
                            }
                            else
                            {
                                uint deviceStatus = _params.AlgoSerialDesignRh850Rv40F.VerifyFlashNoDma(
                                    command, _deviceStartAddress, _inputDataLength, slice.Data);
                                if (deviceStatus != 0)
                                {
                                    throw new ViperException(ErrorCodes.FlashVerification,
                                        $"DUT{_params.DutId}: Verify Flash failed with error {Enum.GetName(typeof(Rh850Rv40StatusCode), deviceStatus)} (0x{deviceStatus:X}) in address range 0x{_deviceStartAddress:X}-0x{_deviceStartAddress + _inputDataLength - 1:X}.");
                                }
                            }
                        }
                    }
                }

                Rh850Rv40FHelper.WriteDebugLine(
                    $"DUT{_params.DutId}: Leaving BeginWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLength:X}");
            }

            public void EndWrite(IMultiSlice slice)
            {
                Rh850Rv40FHelper.WriteDebugLine(
                    $"DUT{_params.DutId}: Entering EndWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLength:X}");
                
                // Each branch here must match the branch taken in BeginWrite, because the CRC and
                // non-CRC waits expect different pending commands.
                if (!_currentRegion.Name.Contains("ICU-S"))
                {
                    uint deviceStatus;
                    if (_params.VerifyModeSelection == Rv40AlgoVerifyModeSelection.Crc32
                        && (_deviceStartAddress % Rh850Rv40FConst.DATA_PACKET_MAX_SIZE_1KB == 0) && (_inputDataLength % Rh850Rv40FConst.DATA_PACKET_MAX_SIZE_1KB == 0))
                    {
                        deviceStatus = _params.AlgoSerialDesignRh850Rv40F.MbWait4CrcCommandExecution(ref _rangeCrc);
                    }
                    else
                    {
                        deviceStatus = _params.AlgoSerialDesignRh850Rv40F.MbWait4CommandExecution();
                    }
                    if (deviceStatus != 0)
                    {
                        throw new ViperException(ErrorCodes.FlashVerification,
                            $"DUT{_params.DutId}: Verify Flash failed with error {Enum.GetName(typeof(Rh850Rv40StatusCode), deviceStatus)} (0x{deviceStatus:X}) in address range 0x{_deviceStartAddress:X}-0x{_deviceStartAddress + _inputDataLength - 1:X}.");
                    }
                }
                Rh850Rv40FHelper.WriteDebugLine(
                    $"DUT{_params.DutId}: Leaving EndWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLength:X}");
            }

            // ReSharper disable once UnusedParameter.Global
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // The CRC seed is 0xFFFFFFFF for each range, so the running CRC never carries over
                // from one range to the next.
                _rangeCrc = 0xffffffff;
                _rangeStartAddress = (uint)(startSliceIndex * SliceSize);
                _totalNrOfSlicesInRange = 0;
                Rh850Rv40FHelper.WriteDebugLine(
                    $"DUT{_params.DutId}: Entering BeginRange (Verify): range Start=0x{_rangeStartAddress:X}");
            }

            // ReSharper disable once UnusedParameter.Global
            public void EndRange(int[] rangeCrc)
            {
                Rh850Rv40FHelper.WriteDebugLine(
                    $"DUT{_params.DutId}: Entering EndRange (Verify): addr {_rangeStartAddress:X}");
                if (!_currentRegion.Name.Contains("ICU-S"))
                {
                    // This alignment check uses only the last slice's start and length. The
                    // whole-range compare therefore depends on the final slice being 1024-aligned.
                    if (_params.VerifyModeSelection == Rv40AlgoVerifyModeSelection.Crc32
                        && (_deviceStartAddress % Rh850Rv40FConst.DATA_PACKET_MAX_SIZE_1KB == 0) && (_inputDataLength % Rh850Rv40FConst.DATA_PACKET_MAX_SIZE_1KB == 0))
                    {
                        // The end address is inclusive and uses the slice count, not the last
                        // address. For example, start 0x0 with 8 slices of 0x400 gives 0x1FFF.
                        uint rangeEndAddress = _rangeStartAddress +
                                                (uint)(_totalNrOfSlicesInRange * SliceSize - 1);
                        uint deviceCrc = GetDeviceCrc32(_rangeStartAddress, rangeEndAddress);
                        if (_rangeCrc != deviceCrc)
                        {
                            throw new ViperException(ErrorCodes.FlashVerification,
                                $"DUT{_params.DutId}: CRC32-Verify failed in address range 0x{_rangeStartAddress:X}-0x{rangeEndAddress:X}.");
                        }
                    }
                }
            }
            /// <summary>
            /// This asks the device for a CRC32 over an inclusive address range. Both addresses are
            /// sent big-endian in an 8-byte payload, and the 4-byte reply is read big-endian.
            /// </summary>
            public uint GetDeviceCrc32(uint areaStartAddress, uint areaEndAddress)
            {
                byte[] sendData = new byte[8]; // 8-byte leght of start and end address
                byte[] replyData = new byte[4]; // 4-byte CRC32

                // load start address
                Rh850Rv40FHelper.ByteArrayFromUintBigEndian(areaStartAddress, ref sendData, 0);
                // load end address
                Rh850Rv40FHelper.ByteArrayFromUintBigEndian(areaEndAddress, ref sendData, 4);

                // send it and get response.
                MbApiResponse response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(
                    AlgoSerialDesignRh850Rv40F.DeviceCommands.CRC_CMD,
                    sendData, 8, TIMEOUT_2_SEC, false, replyData, 4);

                // A failed response, such as no reply within the 2000 timeout, is raised as a
                // command timeout.
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.GLI_CommandTimeout,
                        $"DUT{_params.DutId} {response.ResponseString}");
                }
                uint deviceCrc = Rh850Rv40FHelper.UintFromByteArrayBigEndian(replyData, 0);

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId} 0x{areaStartAddress:X}-0x{areaEndAddress:X} --> range CRC32=0x{deviceCrc:X8}.");

                return (deviceCrc);
            }
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }
            #endregion

            #region ISliceOperation2

            public bool Optional => false;

            public bool Enabled
            {
                get => _enabled;
                set => _enabled = value;
            }

            public string Name => "Verify";

            public bool ModifiesDevice => false;

            #endregion

            #region ITest

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }
            #endregion

            #region IDecayingHttpResource

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }
            #endregion
        }

        [Serializable]
        public class AlgoRh850Rv40FReadFlash : IProduceDataV3
        {
            private Rh850Rv40FParms _params;
            private IAlgoFpgaApi _fpgaApi;
            private AlgoRh850Rv40FData _deviceData;
            private IMemoryRegion _currentRegion;
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            public long SliceSize { get; set; }

            private bool _enabled = true;

            public AlgoRh850Rv40FReadFlash(IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData, long pageSize)
            {
                _params = parameters;
                _deviceData = deviceData;
                _fpgaApi = api;
                SliceSize = pageSize;
            }

            #region IProduceData

            public void Read(IMultiSlice dataSlice)
            {
                uint deviceStatus = 0;
                // Unlike program and verify, the read path adds the region's MemoryMapOffset to
                // form the device address.
                uint devAddr = (uint)(_currentRegion.MemoryMapOffset + dataSlice.SliceOffset * SliceSize);
                uint sliceLength = (uint)(dataSlice.NumberOfSlices * SliceSize);

                Rh850Rv40FHelper.WriteDebugLine(
                        $"DUT{_params.DutId}: Entering Read: addr {devAddr:X}, length {sliceLength:X}");

                // When bit 7 of the protection byte is set, all reads are refused before any
                // command is sent.
                if ((_deviceData.ProtectionByte & Rh850Rv40FConst.PROT_BYTE_READPROT_MSK) != 0)
                {
                    throw new ViperException(ErrorCodes.FlashRead, $"DUT{_params.DutId} read protected! Address range 0x{devAddr:X}-0x{devAddr + sliceLength - 1:X} is not accessible.");
                }

                AlgoSerialDesignRh850Rv40F.DeviceCommands command = _params.DataFlashWriteUnit == 16 ?
                                    AlgoSerialDesignRh850Rv40F.DeviceCommands.EXTENDED_READ_CMD :
                                    AlgoSerialDesignRh850Rv40F.DeviceCommands.READ_CMD;

                if (!_currentRegion.Name.Contains("ICU-S"))
                {
                    deviceStatus = _params.AlgoSerialDesignRh850Rv40F.ReadFlashDma(command, 
                                    devAddr, sliceLength, dataSlice.Data);
                }
                else
                {
                    // When the ICU-S mode is 0, the slave area is not readable, so the read fails
                    // early with its own message.
                    if (_deviceData.IcuSlaveMode == 0)
                    {
                        throw new ViperException(ErrorCodes.FlashRead,
                            $"DUT{_params.DutId}: ICU-S is validated. Address range 0x{devAddr:X}-0x{devAddr + sliceLength - 1:X} is not accessible.");
                    }
                    // The ICU-S area is read synchronously, without DMA. The read command is
                    // chosen by the same write-unit rule as verify.
                    deviceStatus = _params.AlgoSerialDesignRh850Rv40F.ReadMemoryNoDma(command, devAddr, sliceLength, dataSlice.Data);
                }
                // A nonzero return is a device status code, not a CRC. It is reported by name
                // together with the address range.
                if (deviceStatus != 0)
                {
                    throw new ViperException(ErrorCodes.FlashRead,
                        $"DUT{_params.DutId}: Failed reading Flash with error {Enum.GetName(typeof(Rh850Rv40StatusCode), deviceStatus)} (0x{deviceStatus:X}) in address range 0x{devAddr:X}-0x{devAddr + sliceLength - 1:X}.");
                }
                Rh850Rv40FHelper.WriteDebugLine(
                    $"DUT{_params.DutId}: Leaving Read: addr {devAddr:X}, length {sliceLength:X}");
            }

            // ReSharper disable once UnusedParameter.Global
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
            }

            // ReSharper disable once UnusedParameter.Global
            public void EndRange(int[] rangeCrc)
            {
            }

            #endregion

            #region ISliceOperation2

            public bool Optional => false;

            public bool Enabled
            {
                get => _enabled;
                set => _enabled = value;
            }

            public string Name => "Read";

            public bool ModifiesDevice => false;

            #endregion

            #region ISliceOperationV3

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }
            #endregion

            #region ITest

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }
            #endregion

            #region IDecayingHttpResource

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }
            #endregion
        }
   }
}
