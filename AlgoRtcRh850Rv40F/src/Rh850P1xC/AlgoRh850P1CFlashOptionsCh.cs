/*
 * Treats the device option bytes (configuration blocks, lock bits and OTP settings) as one memory
 * region whose slice data is programmed, read back and verified. The region registers one program,
 * one read and one verify operation, all sharing the same parameter object and device data. Every
 * device command goes through the serial design object held by that parameter object. Program
 * sends the configuration area in 16-byte blocks, each tagged with an address byte, and then sends
 * the lock-bit and OTP blocks when they are not blank. Verify walks the same blocks with verify
 * commands and reads back the lock bits and OTP settings to compare them. Read fills only the
 * lock-bit and OTP positions of the slice. Any failed command throws ViperException.
 */
using AlgoSerialDesignRtcRh850Rv40F;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using AlgoPhy;
using ViperExceptions;
using AlgoFoundation;
using DataIO.Logger;
using System;
using System.Collections.Generic;
using static AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F;

namespace AlgoRtcRh850Rv40F.Rh850P1xC
{
    public class AlgoRh850P1CFlashOptionsCh : MemoryRegionV4
    {
        private Rh850Rv40FParms Rv40Params { get; }
        /// <summary>
        /// The base region pads with 0xFF and takes input in whole slices, because
        /// inputAlignmentInBytes equals sliceSizeBytes. Range CRC verification is turned off for
        /// this region.
        /// </summary>
        public AlgoRh850P1CFlashOptionsCh(string name, 
                                        long memoryMapOffset,
                                        long numSlices, 
                                        long sliceSizeBytes,
                                        IDictionary<string, string> regionFeature,
                                        IAlgoFpgaApi api, 
                                        Rh850Rv40FParms parameters,
                                        AlgoRh850Rv40FData deviceData)
                                : base(name, 
                                        numSlices, 
                                        sliceSizeBytes,
                                        minWriteAlignment: 0,
                                        pad: 0xFF,
                                        inputAlignmentInBytes: sliceSizeBytes,
                                        requiresRangeCrcVerify: false,
                                        memoryMapOffset: memoryMapOffset,
                                        regionAndFeatureMetaInfoDictionary: regionFeature)
        {
            Rv40Params = parameters;

            // All three operations get the same parameter and device data objects. This means the
            // 0x90 skip in both program and verify reads the same IcuSlaveMode value.
            this.Operations.Add(new AlgoRh850Rv40FWriteFlashOptions(api, Rv40Params, deviceData, sliceSizeBytes));
            this.Operations.Add(new AlgoRh850Rv40FReadFlashOptions(api, Rv40Params, deviceData, sliceSizeBytes));
            this.Operations.Add(new AlgoRh850Rv40FVerifyFlashOptions(api, Rv40Params, deviceData, sliceSizeBytes));
        }


        /// <summary>
        /// Program operation: all device commands are sent from BeginWrite. The other
        /// IConsumeDataV3 members do no work here.
        /// </summary>
        [Serializable]
        public class AlgoRh850Rv40FWriteFlashOptions : IConsumeDataV3
        {
            private Rh850Rv40FParms _params = null;
            private IAlgoFpgaApi _fpgaApi = null;
            private AlgoRh850Rv40FData _deviceData = null;
            /// <summary>
            /// Set in BeginWrite, together with _deviceStartAddress. Both are used only in that
            /// method's debug lines.
            /// </summary>
            private uint _inputDataLength = 0;
            private uint _deviceStartAddress = 0;

            public long SliceSize
            {
                get;
                set;
            }

            private bool _enabled = true;

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            public AlgoRh850Rv40FWriteFlashOptions(IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData, long pageSize)
            {
                _params = parameters;
                _fpgaApi = api;
                _deviceData = deviceData;
                SliceSize = pageSize;
            }

            public void BeginWrite(IMultiSlice slice)
            {
                // One 98-byte buffer is reused for every command in this method and is not cleared
                // between them. Each command's own copy overwrites the bytes it needs.
                const int bufLen = 98;
                byte[] inputData = new byte[bufLen];

                // Example: 2 slices of 0x100 bytes give 0x200. The product is cast to 32 bits.
                _inputDataLength = (UInt32)(slice.NumberOfSlices * SliceSize);   //Total Number of bytes in this write operation
                _deviceStartAddress = (UInt32)(slice.SliceOffset * SliceSize);   //Device memory start address, not relevant in this driver

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Entering BeginWrite (Program): start addr {_deviceStartAddress:X}, length {_inputDataLength:X}");

                ////Device Code Flash Security Bits
                for (uint i = 0; i < Rh850P1CConst.CFG_DATA_SIZE_IN_CH; i += 16)
                {
                    // Each pass sends one 16-byte block. Address bytes 0 to 2 are zero, and byte 3
                    // holds the low byte of the block offset, since the cast to byte drops higher
                    // bits. Example: an offset of 0x40 plus i = 0x30 gives 0x70.
                    inputData[0] = 0x00;
                    inputData[1] = 0x00;
                    inputData[2] = 0x00;
                    inputData[3] = (byte)(Rh850P1CConst.CFG_DATA_OFFSET_IN_CH + i);

                    // Address 70h/80h are not writable, but the bits should be cleared (and verified) once fully programmed
                    if ((inputData[3] == 0x70 || inputData[3] == 0x80) && Rh850Rv40FHelper.IsByteArrayBlank(slice.Data, (Rh850P1CConst.CFG_DATA_OFFSET_IN_CH + i), 16))
                    {
                        // Only a blank 0x70 or 0x80 block is skipped. A non-blank block at either
                        // address is sent like any other.
                        continue;
                    }

                    // No Address 90 in Device 2L
                    if (this._params.SupportsIcuSlaveFunction && this._deviceData.IcuSlaveMode == IcuSlaveMode.Valid)
                    {
                        // In the Valid ICU slave mode the block at 0x90 is never sent. This applies only
                        // when the parameters report ICU slave support.
                        if(inputData[3] == 0x90)
                        { 
                            continue; 
                        }                        
                    }

                    // Block data is placed after the address bytes, starting at
                    // ADDRESS_PRM_LENGTH. It is read from slice.Data at the same offset that
                    // produced the address byte.
                    Array.Copy(slice.Data, Rh850P1CConst.CFG_DATA_OFFSET_IN_CH + i, inputData, Rh850Rv40FConst.ADDRESS_PRM_LENGTH, 16);

                    // The buffer is passed with a length argument of 20 and a one-second timeout.
                    var response = this._params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(
                            AlgoSerialDesignRh850Rv40F.DeviceCommands.CONFIG_WRITE_CMD, inputData, 
                            20, TIMEOUT_1_SEC);

                    // The first failing block aborts the write. Blocks already sent stay
                    // programmed, because nothing is undone here.
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.CommandFail, $"DUT{this._params.DutId} {response.ResponseString}");
                    }
                }

                // OTP lock bits
                if (!Rh850Rv40FHelper.IsByteArrayBlank(slice.Data, Rh850P1CConst.LBF_OFFSET_IN_CH, Rh850Rv40FConst.LB_LENGTH))
                {
                    // The lock bits are copied to the start of the buffer and overwrite the
                    // address bytes used by the loop. A blank lock-bit area sends no command at
                    // all.
                    Array.Copy(slice.Data, Rh850P1CConst.LBF_OFFSET_IN_CH, inputData, 0, Rh850Rv40FConst.LB_LENGTH);
                    var response = this._params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.LOCKBIT_SET_CMD, inputData, Rh850Rv40FConst.LB_LENGTH, TIMEOUT_1_SEC);
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.CommandFail, $"DUT{this._params.DutId} {response.ResponseString}");
                    }
                }

                // OTP settings        
                if (!Rh850Rv40FHelper.IsByteArrayBlank(slice.Data, Rh850P1CConst.OTPF_OFFSET_IN_CH, Rh850Rv40FConst.LB_LENGTH))
                {
                    // The OTP data comes from OTPF_OFFSET_IN_CH, and its size is LB_LENGTH, the
                    // same length constant the lock bits use.
                    Array.Copy(slice.Data, Rh850P1CConst.OTPF_OFFSET_IN_CH, inputData, 0, Rh850Rv40FConst.LB_LENGTH);

                    var response = this._params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.OTP_SET_CMD, inputData, Rh850Rv40FConst.LB_LENGTH, TIMEOUT_1_SEC);
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.CommandFail, $"DUT{this._params.DutId} {response.ResponseString}");
                    }
                }

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Leaving BeginWrite (Program): start addr {_deviceStartAddress:X}, length {_inputDataLength:X}");
            }

            /// <summary>
            /// Nothing to finish per slice, since every command went out in BeginWrite.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {            
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {  
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public bool Optional => false;

            public bool Enabled { get => _enabled; set => _enabled = value; }
            public string Name => "Program";
            /// <summary>
            /// Program is the only one of the three operations that reports it modifies the device.
            /// </summary>
            public bool ModifiesDevice => true;
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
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

        /// <summary>
        /// Verify operation: the device checks the configuration blocks through a verify command.
        /// The lock bits and OTP settings are read back here and compared byte by byte with the
        /// slice.
        /// </summary>
        [Serializable]
        public class AlgoRh850Rv40FVerifyFlashOptions : IConsumeDataV3
        {
            private Rh850Rv40FParms _params = null;
            private IAlgoFpgaApi _fpgaApi = null;
            private AlgoRh850Rv40FData _deviceData = null;
            private uint _inputDataLength = 0;
            private uint _deviceStartAddress = 0;

            public long SliceSize
            {
                get;
                set;
            }
            private bool _enabled = true;

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            public AlgoRh850Rv40FVerifyFlashOptions(IAlgoFpgaApi api, Rh850Rv40FParms parameters,
                                                        AlgoRh850Rv40FData deviceData, long pageSize)
            {
                _params = parameters;
                _fpgaApi = api;
                _deviceData = deviceData;
                SliceSize = pageSize;
            }
            public void BeginWrite(IMultiSlice slice)
            {
                const int bufLen = 98;
                byte[] inputData = new byte[bufLen];
                byte[] responseData = new byte[bufLen];
                // expData starts all zero, and only its first LB_LENGTH bytes are filled from the
                // slice. The byte comparisons below therefore expect every later response byte to
                // be zero.
                byte[] expData = new byte[bufLen];

                _inputDataLength = (UInt32)(slice.NumberOfSlices * SliceSize); // total number of bytes in this write operation
                _deviceStartAddress = (UInt32)(slice.SliceOffset * SliceSize); // Device memory start address, not relevant in this driver

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Entering BeginWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLength:X}");


                ////Device Code Flash Security Bits
                for (uint i = 0; i < Rh850P1CConst.CFG_DATA_SIZE_IN_CH; i += 16)
                {
                    inputData[0] = 0x00;
                    inputData[1] = 0x00;
                    inputData[2] = 0x00;
                    // The address byte is built exactly as in the program step, so both steps walk
                    // the same block list and apply the same skips.
                    inputData[3] = (byte)(Rh850P1CConst.CFG_DATA_OFFSET_IN_CH + i);

                    // Address 70h/80h are not writable, but the bits should be cleared (and verified) once fully programmed
                    if ((inputData[3] == 0x70 || inputData[3] == 0x80) && Rh850Rv40FHelper.IsByteArrayBlank(slice.Data, (Rh850P1CConst.CFG_DATA_OFFSET_IN_CH + i), 16))
                    {
                        // This skip rule matches the program step, so a skipped blank block at
                        // 0x70 or 0x80 is also not verified.
                        continue;
                    }

                    // No Address 90 in Device 2L: the program step does not send it either
                    if (this._params.SupportsIcuSlaveFunction && this._deviceData.IcuSlaveMode == IcuSlaveMode.Valid && inputData[3] == 0x90)
                    {
                        continue;
                    }

                    // For configuration blocks the comparison happens on the device: the expected
                    // 16 bytes are sent, and only response.Fail is checked.
                    Array.Copy(slice.Data, Rh850P1CConst.CFG_DATA_OFFSET_IN_CH + i, inputData, Rh850Rv40FConst.ADDRESS_PRM_LENGTH, 16);

                    var response = this._params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(
                            AlgoSerialDesignRh850Rv40F.DeviceCommands.CONFIG_VERIFY_CMD, inputData, 
                            20, TIMEOUT_1_SEC);

                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.CommandFail, $"DUT{this._params.DutId} {response.ResponseString}");
                    }
                }

                // OTP Lock Bits
                {
                    // No input is sent. The reply is read into responseData with the 100 ms
                    // timeout.
                    var response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.LOCKBIT_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, responseData, (UInt32)responseData.Length);
                    if (response.Fail)  
                    {
                        throw new ViperException(ErrorCodes.CommandFail, $"DUT{this._params.DutId} {response.ResponseString}");
                    }

                    Array.Copy(slice.Data, Rh850P1CConst.LBF_OFFSET_IN_CH, expData, 0, Rh850Rv40FConst.LB_LENGTH);
                    // The loop covers all 98 response bytes, not just LB_LENGTH. For example, if
                    // LB_LENGTH were 16, bytes 16 to 97 would have to read back as zero to pass.
                    for (int i = 0; i < responseData.Length; i++)
                    {
                        if (responseData[i] != expData[i])
                        {
                            throw new ViperException(ErrorCodes.DataVerifyMismatch,
                                $" DUT{_params.DutId} Lock bit settings mismatch at byte position {i}. Expected: 0x{expData[i]:X2}, actual: 0x{responseData[i]:X2}");
                        }
                    }
                }

                // OTP settings
                {
                    // Both buffers are reused. The OTP copy overwrites only the first LB_LENGTH
                    // bytes of expData, and the zeros after them remain from allocation.
                    var response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.OTP_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, responseData, (UInt32)responseData.Length);
                    if (response.Fail)  
                    {
                        throw new ViperException(ErrorCodes.CommandFail, $"DUT{this._params.DutId} {response.ResponseString}");
                    }

                    Array.Copy(slice.Data, Rh850P1CConst.OTPF_OFFSET_IN_CH, expData, 0, Rh850Rv40FConst.LB_LENGTH);
                    for (int i = 0; i < responseData.Length; i++)
                    {
                        if (responseData[i] != expData[i])
                        {
                            throw new ViperException(ErrorCodes.DataVerifyMismatch,
                                $" DUT{_params.DutId} OTP bit settings mismatch at byte position {i}. Expected: 0x{expData[i]:X2}, actual: 0x{responseData[i]:X2}");
                        }
                    }

                }

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Leaving BeginWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLength:X}");
            }

            /// <summary>
            /// Empty, because verification finishes inside BeginWrite.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {
            }

            public bool Optional => false;

            public bool Enabled { get => _enabled; set => _enabled = value; }
            public string Name => "Verify";
            public bool ModifiesDevice => false;  // don't trigger reprogram if verify failed

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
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

        /// <summary>
        /// Read operation: the slice is filled from the lock-bit and OTP reads. The
        /// configuration-block positions of the slice are not written here.
        /// </summary>
        [Serializable]
        public class AlgoRh850Rv40FReadFlashOptions : IProduceDataV3
        {
            private Rh850Rv40FParms _params = null;
            private IAlgoFpgaApi _fpgaApi = null;
            private AlgoRh850Rv40FData _deviceData = null;

            public long SliceSize { get; set; }

            private bool _enabled = true;

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            public AlgoRh850Rv40FReadFlashOptions(IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData, long pageSize)
            {
                _params = parameters;
                _fpgaApi = api;
                _deviceData = deviceData;
                SliceSize = pageSize;
            }
            public void Read(IMultiSlice dataSlice)
            {
                const int bufLen = 98;
                byte[] responseData = new byte[bufLen];
                // Used only in the debug lines.
                uint inputDataLength = (UInt32)(dataSlice.NumberOfSlices * SliceSize);

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Entering Read Options: length {inputDataLength:X}");

                var response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.LOCKBIT_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, responseData, (UInt32)responseData.Length);
                if (response.Fail)  
                {
                    throw new ViperException(ErrorCodes.CommandFail, $"DUT{_params.DutId} {response.ResponseString}");
                }

                // Only the first LB_LENGTH reply bytes are copied into the slice at
                // LBF_OFFSET_IN_CH. The rest of the 98-byte reply is dropped.
                Array.Copy(responseData, 0, dataSlice.Data, Rh850P1CConst.LBF_OFFSET_IN_CH, Rh850Rv40FConst.LB_LENGTH);

                // responseData is reused for the OTP reply. The lock-bit bytes must therefore be
                // copied out before this command runs.
                response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.OTP_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, responseData, (UInt32)responseData.Length);
                if (response.Fail)  
                {
                    throw new ViperException(ErrorCodes.CommandFail, $"DUT{_params.DutId} {response.ResponseString}");
                }

                // The OTP bytes are placed at OTPF_OFFSET_IN_CH with length LB_LENGTH. Program
                // reads OTP data from the same position, and Verify compares against it.
                Array.Copy(responseData, 0, dataSlice.Data, Rh850P1CConst.OTPF_OFFSET_IN_CH, Rh850Rv40FConst.LB_LENGTH);

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Leaving Read Options: length {inputDataLength:X}");
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            public bool Optional => false;

            public bool Enabled { get => _enabled; set => _enabled = value; }
            public string Name => "Read";
            public bool ModifiesDevice => false;
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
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
}
