/*
 * Describes a memory region of device option settings and the three operations that move those
 * settings between an image slice and the chip. The region maps single bytes and 32-bit option
 * words of the slice onto configurable features. Its Validate checks the protection byte and
 * records on the shared AlgoRef whether ICU-S was selected. Program turns parts of the slice into
 * a fixed sequence of set commands, Read fills a slice with defaults and then with values from get
 * commands, and Verify reads the same settings back and throws on the first byte that differs. All
 * three operations share one Rh850Rv40FParms and one AlgoRh850Rv40FData, and any failed command
 * ends the operation with a ViperException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using static AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F;

namespace AlgoRtcRh850Rv40F.Rh850Std
{
    /// <summary>
    /// Memory region whose slice holds the option image. The constructor binds each configurable
    /// feature to an offset past memoryMapOffset and registers the Program, Read and Verify
    /// operations.
    /// </summary>
    public class AlgoRh850StdFlashOptions : MemoryRegionV4, IRegionValidation
    {
        #region IRegionValidation implementation
        /// <summary>
        /// Returns true when at least one problem was added to errors, so false means both checks
        /// passed. Both checks run even if the first one fails, so errors can end up with two
        /// entries of code 200. The values come from the feature objects, not from a slice.
        /// </summary>
        public bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Before the checks, the ICU-S selection byte becomes a flag on the shared AlgoRef:
            // any value other than 0xFF counts as selected, so 0x00 or 0x7F give true. Program and
            // Verify read this flag later, so their ICU-S handling follows the value seen here.
            bool hasErrors = false;

            // Check if the ICU-S function is selected. This influces some validation outcomes below
            Rv40Params.AlgoRef.IcuSlaveFunctionSelectedByCustomer = SetIcusOptionSelection.GetData().Data[0] != 0xFF;

            // Check the byte #0 of the APARAM for reserved bits
            var protByte = ProtectionByte.GetData().Data[0];

            // Any bit under PROT_BYTE_RESERVED_MSK rejects the byte, whatever the other bits hold.
            if ( (protByte & Rh850Rv40FConst.PROT_BYTE_RESERVED_MSK) != 0)
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Protection Byte (=0x{protByte:X2}). Bits 4..0 are reserved and should be left 0."));
                hasErrors = true;
            }

            // Check for combinations with more than one id auth mode
            if (protByte != 0 && IdAuthenticationModeSelection.GetData().Data[0] == 0)
            {
                // Reached when a nonzero protection byte meets an ID Authentication Mode of 0x00.
                // For example, protection 0x80 with mode 0x00 fails, while protection 0x00 with
                // mode 0x00, or 0x80 with mode 0xFF, passes.
                errors.Add(new DriverValidationError(200,
                    "Incompatible protection settings: Either Command Protection or ID Authentication can be selected, but not both."));
                hasErrors = true;
            }

            return hasErrors;
        }
        /// <summary>
        /// Region-level Test is not offered, and callers get NotSupportedException.
        /// </summary>
        public bool Test(ref Collection<DriverValidationError> errors)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region DataConsumerOperation
        /// <summary>
        /// Program operation: writes the option settings held in one slice to the device through
        /// serial commands. All of the work happens in BeginWrite, and EndWrite and the range hooks
        /// do nothing.
        /// </summary>
        [Serializable]
        public class AlgoRh850Rv40FWriteFlashOptions : IConsumeDataV3
        {
            /// <summary>
            /// Shared parameters. These supply the serial design object, DUT id, feature support
            /// flags, ICU-S area start and size, and AlgoRef.
            /// </summary>
            private Rh850Rv40FParms _params;
            /// <summary>
            /// Stored, but not used by any method of this operation.
            /// </summary>
            private IAlgoFpgaApi _fpgaApi;
            /// <summary>
            /// Cached device state; IcuSlaveMode and IcuSlaveAreaInitialized decide whether the
            /// ICU-S area is set up.
            /// </summary>
            private AlgoRh850Rv40FData _deviceData;
            /// <summary>
            /// Byte count of the slice range; it is only printed in the debug lines.
            /// </summary>
            private UInt32 _inputDataLength;
            private UInt32 _deviceStartAddress;
            /// <summary>
            /// Bytes per slice, set from pageSize; it turns slice counts and offsets into the
            /// length and address printed during BeginWrite.
            /// </summary>
            public Int64 SliceSize { get; set; }
            /// <summary>
            /// Keeps references to the shared parameters and device data without reading them, so
            /// the values they hold when BeginWrite runs are what count.
            /// </summary>
            public AlgoRh850Rv40FWriteFlashOptions(IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData, Int64 pageSize)
            {
                _params = parameters;
                _fpgaApi = api;
                _deviceData = deviceData;
                SliceSize = pageSize;
            }

            /// <summary>
            /// One static logger per class; the methods shown print through
            /// Rh850Rv40FHelper.WriteDebugLine instead.
            /// </summary>
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            /// <summary>
            /// Sends the settings in this order: option bytes, the ID code with the protection byte
            /// or ID authentication data, lock bits, OTP, ICU master options, ICU-S setup, and last
            /// the serial programming disable. Each response is checked at once and a failure
            /// throws, so later groups are not sent. One buffer is reused for every parameter
            /// block.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                // Reused by every command. Each step overwrites only the bytes it copies, so bytes
                // after those keep values from earlier steps. Copies of 32 and ID_CODE_LENGTH
                // bytes need LB_LENGTH to be at least that large, or Array.Copy throws.
                byte[] inputData = new byte[Rh850Rv40FConst.LB_LENGTH]; // local data array
                // Example: 2 slices of 0x80 bytes give a length of 0x100. The cast to UInt32 drops
                // the upper bits of larger products.
                _inputDataLength = (UInt32) (slice.NumberOfSlices * SliceSize);
                // First slice's address, SliceOffset times SliceSize; offset 3 with 0x80-byte
                // slices gives 0x180.
                _deviceStartAddress = (UInt32) (slice.SliceOffset*SliceSize);

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Entering BeginWrite (Program): start addr {_deviceStartAddress:X}, length {_inputDataLength:X}");


                // 1. Option bytes
                if (!Rh850Rv40FHelper.IsByteArrayBlank(slice.Data, Rh850Rv40FConst.OPBT_OFFSET, 32))
                {
                    // The 32 bytes from OPBT_OFFSET are sent only when IsByteArrayBlank reports
                    // them as not blank, so a blank option area issues no option command.
                    Array.Copy(slice.Data, Rh850Rv40FConst.OPBT_OFFSET, inputData, 0, 32);
                    var response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.OPTION_SET_CMD, inputData, 32, TIMEOUT_1_SEC, false, null);
                    // A failing response throws with the device's response text, and every
                    // remaining step is skipped.
                    if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                }

                // 2. IdCode 
                Rh850Rv40FHelper.WriteDebugLine($" ID_AUTH_OFFSET: 0x{slice.Data[Rh850Rv40FConst.ID_AUTH_OFFSET]:X2}");
                // The ID authentication byte chooses between two exclusive branches. 0xFF sends
                // the ID code and possibly the protection byte, 0x00 sends the same bytes as ID
                // authentication data, and any other value sends neither.
                if (slice.Data[Rh850Rv40FConst.ID_AUTH_OFFSET] == 0xFF)  // ICAU feature present & selection is 0xFF (Protection via ID code)
                {
                    // ID_CODE_LENGTH bytes are taken from ID_OFFSET in slice order.
                    Array.Copy(slice.Data, Rh850Rv40FConst.ID_OFFSET, inputData, 0, Rh850Rv40FConst.ID_CODE_LENGTH); // set single APARAM setting in there
                    var response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.IDCODE_SET_CMD, inputData, Rh850Rv40FConst.ID_CODE_LENGTH, TIMEOUT_1_SEC, false, null);
                    if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");

                    // Protection Byte
                    if (slice.Data[0] != 0)
                    {
                        // Only a nonzero protection byte is sent; with 0x00 no protection command
                        // is issued.
                        Array.Copy(slice.Data, 0, inputData, 0, 1);
                        Rh850Rv40FHelper.WriteDebugLine($" Protection Byte: 0x{inputData[0]:X2}");
                        // The device receives the complement, so an image value of 0x80 goes out
                        // as 0x7F and 0xC0 as 0x3F. Read and Verify apply the same inversion when
                        // reading the byte back.
                        inputData[0] = (byte)~inputData[0]; // bit inverted
                        response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.PROTECTION_SET_CMD, inputData, 1, TIMEOUT_1_SEC, false, null);
                        if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                    }
                }

                // 4. ICAU Selection
                if (slice.Data[Rh850Rv40FConst.ID_AUTH_OFFSET] == 0) // ICAU feature present & ICAU flag programmed in case of ICAU selection
                {
                    // Same ID_OFFSET bytes as the 0xFF branch, but sent with ID_AUTH_SET_CMD.
                    Array.Copy(slice.Data, Rh850Rv40FConst.ID_OFFSET, inputData, 0, Rh850Rv40FConst.ID_CODE_LENGTH); // set single APARAM setting in there
                    var response =
                        _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.ID_AUTH_SET_CMD, inputData,
                            Rh850Rv40FConst.ID_CODE_LENGTH, TIMEOUT_1_SEC, false, null);
                    if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                }


                // 3. LockBit (only for RAM based API, since the flash is disabled during flash programming)
                if (!Rh850Rv40FHelper.IsByteArrayBlank(slice.Data, Rh850Rv40FConst.LOCK_BIT_OFFSET, Rh850Rv40FConst.LB_LENGTH))
                {
                    // The lock bit and OTP blocks are both LB_LENGTH long. Like the option bytes,
                    // each is skipped when its slice range is blank.
                    Array.Copy(slice.Data, Rh850Rv40FConst.LOCK_BIT_OFFSET, inputData, 0, Rh850Rv40FConst.LB_LENGTH);

                    var response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.LOCKBIT_SET_CMD, inputData, Rh850Rv40FConst.LB_LENGTH, TIMEOUT_1_SEC, false, null);
                    if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                }

                // 4. OTP settings
                if (!Rh850Rv40FHelper.IsByteArrayBlank(slice.Data, Rh850Rv40FConst.OTP_BIT_OFFSET, Rh850Rv40FConst.LB_LENGTH))
                {
                    // OTP bytes fill the buffer from index 0, replacing the lock bits copied there
                    // before.
                    Array.Copy(slice.Data, Rh850Rv40FConst.OTP_BIT_OFFSET, inputData, 0, Rh850Rv40FConst.LB_LENGTH);

                    var response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.OTP_SET_CMD, inputData, Rh850Rv40FConst.LB_LENGTH, TIMEOUT_1_SEC, false, null);
                    if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");

                }

                // Runs on parts that support the ICU master function, whatever the slice holds. It
                // first sends one OPBT_LENGTH block from OPBT12_OFFSET, then an assembled block of
                // EXTENDED_OPTION2_SET_CMD_PRM_LENGTH bytes.
                if (_params.SupportsIcuMasterFunction)
                {
                    // 6.1 ICU-Flags
                    Array.Copy(slice.Data, Rh850Rv40FConst.OPBT12_OFFSET, inputData, 0, Rh850Rv40FConst.OPBT_LENGTH);

                    var response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.EXTENDED_OPTION1_SET_CMD, inputData, Rh850Rv40FConst.OPBT_LENGTH, TIMEOUT_1_SEC, false, null);
                    if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                    
                    // 6.2 ICU-S master initialization:
                    inputData[0] = ((slice.Data[75] & 0xF0) == 0x00) ? (byte) 0x00 : (byte) 0xFF; // selection of enablemask2 from EEPROM
                    // The three option words go to buffer positions 1, 5 and 9, in the order
                    // OPBT10, OPBT11, OPBT9, between the leading flag and the two trailing flags.
                    Array.Copy(slice.Data, Rh850Rv40FConst.OPBT10_OFFSET, inputData, 1, Rh850Rv40FConst.OPBT_LENGTH); // DAP
                    Array.Copy(slice.Data, Rh850Rv40FConst.OPBT11_OFFSET, inputData, 5, Rh850Rv40FConst.OPBT_LENGTH); // DIP
                    Array.Copy(slice.Data, Rh850Rv40FConst.OPBT9_OFFSET, inputData, 9, Rh850Rv40FConst.OPBT_LENGTH); // EN1
                    inputData[13] = ((slice.Data[74] & 0xF0) == 0x00) ? (byte) 0x00 : (byte) 0xFF; // selection of enablemask2 from EEPROM
                    inputData[14] = ((slice.Data[73] & 0xF0) == 0x00) ? (byte) 0x00 : (byte) 0xFF; // selection of enablemask2 from EEPROM

                    response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.EXTENDED_OPTION2_SET_CMD, inputData, Rh850Rv40FConst.EXTENDED_OPTION2_SET_CMD_PRM_LENGTH, TIMEOUT_1_SEC, false, null);
                    if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                }

                // 7.1. ICU-S selection 
                Rh850Rv40FHelper.WriteDebugLine($" ICU_S select: 0x{slice.Data[Rh850Rv40FConst.ICU_S_OFFSET]:X2}");
                // Slave-area setup runs only when the part supports ICU-S, the device reports its
                // slave mode as Invalid and the job selected ICU-S. A device already in Valid mode
                // is left untouched here.
                if (_params.SupportsIcuSlaveFunction && _deviceData.IcuSlaveMode == IcuSlaveMode.Invalid &&
                    _params.AlgoRef.IcuSlaveFunctionSelectedByCustomer)
                {
                    // 7.2. ICU slave area programming & verification
                    if (!_deviceData.IcuSlaveAreaInitialized)
                    {
                        // A buffer of IcuSlaveAreaSize bytes, all 0xFF, is programmed over the
                        // ICU-S area and then verified with the same data. This happens only while
                        // the device data says the area is not yet initialized.
                        byte[] emptyData = new byte[_params.IcuSlaveAreaSize];
                        for (int i = 0; i < emptyData.Length; i++) emptyData[i] = 0xFF;

                        // ProgramFlashNoDma returns a status word where 0 means success. Any other
                        // value throws, naming the Rh850Rv40StatusCode member when one matches;
                        // otherwise the name part is left empty.
                        UInt32 response = _params.AlgoSerialDesignRh850Rv40F.ProgramFlashNoDma(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.PROGRAM_CMD,
                            _params.IcuSlaveAreaStartAddress, _params.IcuSlaveAreaSize, emptyData);
                        if (response != 0)
                        {
                            // The printed range runs from start to start plus size minus one;
                            // start 0x1000 with size 0x100 prints 0x1000-0x10FF.
                            throw new ViperExceptions.ViperException(ErrorCodes.ApiFseqDeviceFlashWriteFailed,
                                $"DUT{_params.DutId}: Program of ICU-S area failed with error {Enum.GetName(typeof(Rh850Rv40StatusCode), response)} (0x{response:X}) " +
                                $"in address range 0x{_params.IcuSlaveAreaStartAddress:X}-0x{(_params.IcuSlaveAreaStartAddress + _params.IcuSlaveAreaSize - 1):X}.");
                        }
                        // Same helper with VERIFY_CMD and the same 0xFF data, so a verify failure
                        // gets its own error code after a program step that succeeded.
                        response = _params.AlgoSerialDesignRh850Rv40F.ProgramFlashNoDma(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.VERIFY_CMD,
                            _params.IcuSlaveAreaStartAddress, _params.IcuSlaveAreaSize, emptyData);
                        if (response != 0)
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.ApiFseqDeviceFlashVerifyFailed,
                                $"DUT{_params.DutId}: Verify of ICU-S area failed with error {Enum.GetName(typeof(Rh850Rv40StatusCode), response)} (0x{response:X}) " +
                                $"in address range 0x{_params.IcuSlaveAreaStartAddress:X}-0x{(_params.IcuSlaveAreaStartAddress + _params.IcuSlaveAreaSize - 1):X}.");
                        }
                    }

                    // 7.3. ICU-S MODE selection
                    if (_params.IcuSlaveOptionByCommand)
                    {
                        // OPBT9's block is sent with ICU_S_OPTION_SET_CMD only when
                        // IcuSlaveOptionByCommand is set; otherwise validation follows directly.
                        Array.Copy(slice.Data, Rh850Rv40FConst.OPBT9_OFFSET, inputData, 0, Rh850Rv40FConst.OPBT_LENGTH);

                        var response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.ICU_S_OPTION_SET_CMD, inputData, Rh850Rv40FConst.OPBT_LENGTH, TIMEOUT_1_SEC, false, null);
                        if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                    }

                    // 7.4. ICU-S EEPROM needs to be written to obtain the correct settings
                    var verResponse = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.ICU_S_VALIDATE_CMD, null, 0, TIMEOUT_1_SEC, false, null);
                    // Sent with no parameter bytes whenever this ICU-S block runs, whether or not
                    // the area and option steps above ran.
                    if (verResponse.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {verResponse.ResponseString}");
                }



                // 5. Serial (boot mode) programming: Disable it when yes is selected
                Rh850Rv40FHelper.WriteDebugLine($" SPD_OFFSET: 0x{slice.Data[Rh850Rv40FConst.SPD_OFFSET]:X2}");
                // Serial programming is disabled only when the selection byte is exactly 0x00;
                // 0xFF or any other value leaves it available. This command is issued after all
                // the other settings have been sent.
                if (slice.Data[Rh850Rv40FConst.SPD_OFFSET] == 0)
                {
                    var response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.SP_DISABLE_CMD, null, 0, TIMEOUT_1_SEC, false, null);
                    if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                }

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Leaving BeginWrite (Program): start addr {_deviceStartAddress:X}, length {_inputDataLength:X}");
            }

            /// <summary>
            /// No per-slice completion work, since everything is sent in BeginWrite.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {
            }

            /// <summary>
            /// Starting a range needs no setup.
            /// </summary>
            public void BeginRange(IMemoryRegion region, Int64 startSliceIndex)
            {
            }

            /// <summary>
            /// The range CRCs are ignored.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
            }

            /// <summary>
            /// The parameterless overload is not supported and throws.
            /// </summary>
            public void EndRange()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Always returns false and adds no errors.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Backs Enabled and starts as true.
            /// </summary>
            private bool _enabled = true;

            /// <summary>
            /// This operation cannot be marked optional.
            /// </summary>
            public bool Optional => false;

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            /// <summary>
            /// Name under which the operation is listed.
            /// </summary>
            public string Name => "Program";

            /// <summary>
            /// Marks this as the one operation of the three that changes the device.
            /// </summary>
            public bool ModifiesDevice => true;

            /// <summary>
            /// Always false; it is virtual so that a subclass can supply a test.
            /// </summary>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Always returns null, whatever message is passed.
            /// </summary>
            public string Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// Always returns null, whatever command is passed.
            /// </summary>
            public string Put(string cmd)
            {
                return null;
            }
        }

        /// <summary>
        /// Verify operation: compares the device's option settings with the slice. It throws
        /// ApiFseqDeviceFlashVerifyFailed on the first differing byte, naming its position and the
        /// expected and actual values. As in Program, all of the work is in BeginWrite.
        /// </summary>
        [Serializable]
        public class AlgoRh850Rv40FVerifyFlashOptions : IConsumeDataV3
        {
            /// <summary>
            /// Same shared parameters as Program; here JobProcess also decides how the protection
            /// byte and ICU-S state are checked.
            /// </summary>
            private Rh850Rv40FParms _params;
            private IAlgoFpgaApi _fpgaApi;
            /// <summary>
            /// Cached device state; ProtectionByte and IcuSlaveMode are compared without a new read
            /// on some paths.
            /// </summary>
            private AlgoRh850Rv40FData _deviceData;
            /// <summary>
            /// Used only in the debug lines.
            /// </summary>
            private UInt32 _inputDataLength;
            private UInt32 _deviceStartAddress;
            public Int64 SliceSize { get; set; }

            /// <summary>
            /// Same wiring as the Program constructor.
            /// </summary>
            public AlgoRh850Rv40FVerifyFlashOptions(IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData, Int64 pageSize)
            {
                _params = parameters;
                _fpgaApi = api;
                _deviceData = deviceData;
                SliceSize = pageSize;
            }

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            /// <summary>
            /// Checks option bytes when the slice holds them, and the ID code and protection byte
            /// when the ID authentication byte is 0xFF. It then always checks lock bits and OTP.
            /// For ICU-S parts in a program-verify job, it also checks the ICU-S state against the
            /// job. Unlike Program, lock bits and OTP are compared even when their slice range is
            /// blank.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                MbApiResponse response;
                // Both buffers are LB_LENGTH long and reused: resultData receives device replies
                // and sliceData the expected bytes.
                byte[] resultData = new byte[Rh850Rv40FConst.LB_LENGTH];
                byte[] sliceData = new byte[Rh850Rv40FConst.LB_LENGTH];

                _inputDataLength = (UInt32)(slice.NumberOfSlices * SliceSize);
                _deviceStartAddress = (UInt32)(slice.SliceOffset * SliceSize);

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Entering BeginWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLength:X}");


                // Option byte
                if (!Rh850Rv40FHelper.IsByteArrayBlank(slice.Data, Rh850Rv40FConst.OPBT_OFFSET, 32))
                {
                    // Reads 32 bytes into resultData. Reads here use TIMEOUT_100_MSEC, whereas
                    // Program's set commands use TIMEOUT_1_SEC.
                    response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.OPTION_GET_CMD, null, 0, TIMEOUT_100_MSEC, false,
                        resultData, 32);
                    if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                    Array.Copy(slice.Data, Rh850Rv40FConst.OPBT_OFFSET, sliceData, 0, 32);

                    // Compare the values
                    for (int i = 0; i < 32; i++)
                    {
                        // The loop stops at the first mismatch; expecting 0x12 at position 3 and
                        // reading 0x10 throws with position 3.
                        if (resultData[i] != sliceData[i])
                            throw new ViperExceptions.ViperException(ErrorCodes.ApiFseqDeviceFlashVerifyFailed,
                                $" DUT{_params.DutId} OPBT0..7 mismatch at byte position {i}. " +
                                $"Expected: 0x{sliceData[i]:X2}, actual: 0x{resultData[i]:X2}");
                    }
                }

                // Checked only for the 0xFF selection; with 0x00 neither the ID code nor the
                // protection byte is verified here.
                if (slice.Data[Rh850Rv40FConst.ID_AUTH_OFFSET] == 0xFF) // ICAU present & ICAU feature selected (by device ID code)
                {
                    // The ID code is read back only when the cached protection byte has no bit of
                    // PROT_BYTE_READPROT_MSK set; otherwise this comparison is skipped.
                    if ((_deviceData.ProtectionByte & Rh850Rv40FConst.PROT_BYTE_READPROT_MSK) == 0x00) // We do not have command protection - authentication via device ID!
                    {
                        // Read ID code, compare it and return an error if not matching!
                        var idCodeResponse = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.IDCODE_GET_CMD, null, 0, TIMEOUT_100_MSEC, false,
                            resultData, Rh850Rv40FConst.ID_CODE_LENGTH);
                        if (idCodeResponse.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {idCodeResponse.ResponseString}");
                        // Expected bytes come from ID_OFFSET in slice order, the same bytes
                        // Program sent.
                        Array.Copy(slice.Data, Rh850Rv40FConst.ID_OFFSET, sliceData, 0, Rh850Rv40FConst.ID_CODE_LENGTH);
                        // Compare the values
                        for (int i = 0; i < Rh850Rv40FConst.ID_CODE_LENGTH; i++)
                        {
                            if (resultData[i] != sliceData[i])
                                throw new ViperExceptions.ViperException(ErrorCodes.ApiFseqDeviceFlashVerifyFailed,
                                    $" DUT{_params.DutId} IDCODE mismatch at byte position {i}. " +
                                    $"Expected: 0x{sliceData[i]:X2}, actual: 0x{resultData[i]:X2}");
                        }
                    }
                    // In a program-verify job, the cached ProtectionByte is compared with slice
                    // byte 0 directly, with no inversion. In other jobs the byte is read fresh and
                    // inverted before the comparison.
                    if (_params.JobProcess == Convert.ToInt32(JobProgVerifyProcess.ProgramVerify))
                    {
                        // just read it
                        if (_deviceData.ProtectionByte != slice.Data[0])
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.ApiFseqDeviceFlashVerifyFailed,
                                $" DUT{_params.DutId} Protection Byte mismatch. " +
                                $"Expected: 0x{slice.Data[0]:X2}, actual: 0x{_deviceData.ProtectionByte:X2}");
                        }
                    }
                    else
                    {
                        // Verify: a normal read of the protection byte
                        var response1 = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.PROTECTION_GET_CMD, null, 0,
                            TIMEOUT_100_MSEC, false, resultData, 1);
                        if (response1.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response1.ResponseString}");
                        // Undoes the complement that Program applied, so a device value of 0x7F
                        // compares as 0x80.
                        if ((byte)~resultData[0] != slice.Data[0])
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.ApiFseqDeviceFlashVerifyFailed,
                                $" DUT{_params.DutId} Protection Byte mismatch. " +
                                $"Expected: 0x{slice.Data[0]:X2}, actual: 0x{(byte)~resultData[0]:X2}");
                        }
                    }
                }

                // Lock Bits
                response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.LOCKBIT_GET_CMD, null, 0, TIMEOUT_100_MSEC, false,
                    resultData, Rh850Rv40FConst.LB_LENGTH);
                if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                // Lock bits are always read and compared, so a blank lock bit range in the slice
                // must match the device's reply byte for byte.
                Array.Copy(slice.Data, Rh850Rv40FConst.LOCK_BIT_OFFSET, sliceData, 0, Rh850Rv40FConst.LB_LENGTH);
                // Compare the values
                for (int i = 0; i < Rh850Rv40FConst.LB_LENGTH; i++)
                {
                    if (resultData[i] != sliceData[i])
                        throw new ViperExceptions.ViperException(ErrorCodes.ApiFseqDeviceFlashVerifyFailed,
                            $" DUT{_params.DutId} Lock bit settings mismatch at byte position {i}. " +
                            $"Expected: 0x{sliceData[i]:X2}, actual: 0x{resultData[i]:X2}");
                }


                // OTP
                response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.OTP_GET_CMD, null, 0, TIMEOUT_100_MSEC, false,
                    resultData, Rh850Rv40FConst.LB_LENGTH);
                if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                // OTP follows the same read-and-compare pattern over LB_LENGTH bytes.
                Array.Copy(slice.Data, Rh850Rv40FConst.OTP_BIT_OFFSET, sliceData, 0, Rh850Rv40FConst.LB_LENGTH);
                // Compare the values
                for (int i = 0; i < Rh850Rv40FConst.LB_LENGTH; i++)
                {
                    if (resultData[i] != sliceData[i])
                        throw new ViperExceptions.ViperException(ErrorCodes.ApiFseqDeviceFlashVerifyFailed,
                            $" DUT{_params.DutId} OTP bit settings mismatch at byte position {i}. " +
                            $"Expected: 0x{sliceData[i]:X2}, actual: 0x{resultData[i]:X2}");
                }

                // Only for ICU-S parts in a program-verify job: the cached IcuSlaveMode must agree
                // with the AlgoRef flag set by Validate. Valid without selection, or Invalid with
                // selection, throws; any other combination passes.
                if (_params.SupportsIcuSlaveFunction && _params.JobProcess == Convert.ToInt32(JobProgVerifyProcess.ProgramVerify))
                {
                    // We want to compare the value from flash with the setting in the job
                    if (_deviceData.IcuSlaveMode == IcuSlaveMode.Valid && !_params.AlgoRef.IcuSlaveFunctionSelectedByCustomer)
                    {
                        // Both ICU-S conflicts are reported with ApiFseqDeviceFlashWriteFailed
                        // rather than the verify code used for byte mismatches.
                        throw new ViperExceptions.ViperException(ErrorCodes.ApiFseqDeviceFlashWriteFailed, $"DUT{_params.DutId}: ICU-S configuration is valid - it conflicts with the job settings!");
                    }

                    if (_deviceData.IcuSlaveMode == IcuSlaveMode.Invalid && _params.AlgoRef.IcuSlaveFunctionSelectedByCustomer)
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.ApiFseqDeviceFlashWriteFailed, $"DUT{_params.DutId}: ICU-S configuration is not valid - it conflicts with the job settings!");

                    }
                }

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Leaving BeginWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLength:X}");
            }

            /// <summary>
            /// No per-slice completion work.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {
            }

            /// <summary>
            /// Starting a range needs no setup.
            /// </summary>
            public void BeginRange(IMemoryRegion region, Int64 startSliceIndex)
            {
            }

            /// <summary>
            /// The range CRCs are ignored.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
            }

            /// <summary>
            /// The parameterless overload is not supported and throws.
            /// </summary>
            public void EndRange()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Always returns false and adds no errors.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Backs Enabled and starts as true.
            /// </summary>
            private bool _enabled = true;

            public bool Optional => false;

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            /// <summary>
            /// Name under which the operation is listed.
            /// </summary>
            public string Name => "Verify";
            /// <summary>
            /// Verify only reads, so it reports that it does not modify the device.
            /// </summary>
            public bool ModifiesDevice => false;

            /// <summary>
            /// Always false; it is virtual so that a subclass can supply a test.
            /// </summary>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Always returns null.
            /// </summary>
            public string Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// Always returns null.
            /// </summary>
            public string Put(string cmd)
            {
                return null;
            }
        }
        #endregion

        #region MemoryRegion code
        /// <summary>
        /// Passes name, slice count and size, and map offset to MemoryRegionV4, then creates one
        /// feature per setting at memoryMapOffset plus that setting's constant offset and adds the
        /// operations. All three operations receive the same parameter and device data objects, so
        /// state changed by one is seen by the others.
        /// </summary>
        public AlgoRh850StdFlashOptions(String name, Int64 memoryMapOffset, Int64 numSlices, Int64 sliceSizeBytes, IDictionary<string, string> regionFeature, IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData)
            : base(name, numSlices, sliceSizeBytes, 0, 0xFF, sliceSizeBytes, false, memoryMapOffset, regionFeature)
        {
            // Stored before the operations are built, because each of them is handed this same
            // object.
            Rv40Params = parameters;
            // Presentations & Parameters
            // 0 TP
            byte[] protByte = new byte[1];
            // The protection byte sits at offset 0 of the region and starts as 0x00, which in
            // Program means no protection command is sent.
            ProtectionByte = new ImageSpecialFeature(protByte, memoryMapOffset + 0x00, 1);

            //40 OPBT0-15
            Opbt0 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT0_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            // Each OPBT word covers OPBT_LENGTH bytes at its own offset and defaults to
            // 0xFFFFFFFF.
            Opbt1 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT1_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            Opbt2 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT2_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            Opbt3 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT3_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            Opbt4 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT4_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            Opbt5 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT5_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            Opbt6 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT6_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            Opbt7 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT7_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            Opbt8 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT8_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            Opbt9 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT9_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            Opbt10 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT10_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            Opbt11 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT11_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            Opbt12 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT12_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            Opbt13 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT13_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            Opbt14 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT14_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);
            Opbt15 = new ImageSpecialFeature(0xFFFFFFFF,  memoryMapOffset + Rh850Rv40FConst.OPBT15_OFFSET, Rh850Rv40FConst.OPBT_LENGTH);

            // 5105 IdAuthModeSelection/IdAuthCmdModeSelection
            byte[] settingDefault = new byte[] {0xFF};


            // settingDefault gives each single-byte selection a default of 0xFF. In Program this
            // means the ID code branch, ICU-S treated as not selected, and serial programming left
            // enabled.
            IdAuthenticationModeSelection = new ImageSpecialFeature(settingDefault, memoryMapOffset + Rh850Rv40FConst.ID_AUTH_OFFSET, 1);

            // 5119 IdSelection/IdSelection
            IdSelection = new ImageSpecialFeature(settingDefault, memoryMapOffset + Rh850Rv40FConst.IDSEL_OFFSET, 1);

            // 4608 Authentication code IdCode
            Byte[] idCode = new byte[Rh850Rv40FConst.ID_CODE_LENGTH];
            // The ID code defaults to all 0xFF bytes.
            for (int i = 0; i < idCode.Length; i++) idCode[i] = 0xFF;
            // Value needs to be reversed since the first byte of the input byte array needs to be present 
            // at the highest address. IdCode[0] needs to go to offset 4623.
            IdCode = new ImageSpecialFeatureReversedByteArray(idCode, memoryMapOffset + Rh850Rv40FConst.ID_OFFSET, Rh850Rv40FConst.ID_CODE_LENGTH);

            // 5104 ICU_S
            SetIcusOptionSelection = new ImageSpecialFeature(settingDefault, memoryMapOffset + Rh850Rv40FConst.ICU_S_OFFSET, 1);

            // 5106 SetSerialProgMode
            DisableSerialProgModeSelection = new ImageSpecialFeature(settingDefault, memoryMapOffset + Rh850Rv40FConst.SPD_OFFSET, 1);

            // Add Operations
            Operations.Add(new AlgoRh850Rv40FWriteFlashOptions(api, Rv40Params, deviceData, sliceSizeBytes));
            // The operations are registered in the order Program, Read, Verify.
            Operations.Add(new AlgoRh850Rv40FReadFlashOptions(api, Rv40Params, deviceData, sliceSizeBytes));
            Operations.Add(new AlgoRh850Rv40FVerifyFlashOptions(api, Rv40Params, deviceData, sliceSizeBytes));
        }



        #region Data Producer Operation
        /// <summary>
        /// Read operation: fills a slice with the device's option settings. Fields that have no
        /// read-back command keep fixed defaults, and the protection byte and ID code are read only
        /// in command protection mode.
        /// </summary>
        [Serializable]
        public class AlgoRh850Rv40FReadFlashOptions : IProduceDataV3
        {
            private Rh850Rv40FParms _params;
            private IAlgoFpgaApi _fpgaApi;
            /// <summary>
            /// ProtectionMode and IcuSlaveMode from the cached device data decide which optional
            /// fields are read or set.
            /// </summary>
            private AlgoRh850Rv40FData _deviceData;
            public Int64 SliceSize { get; set; }

            /// <summary>
            /// Not supported; throws.
            /// </summary>
            public void EndRange()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Same wiring as the Program and Verify constructors.
            /// </summary>
            public AlgoRh850Rv40FReadFlashOptions(IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData, Int64 pageSize)
            {
                _params = parameters;
                _fpgaApi = api;
                _deviceData = deviceData;
                SliceSize = pageSize;
            }

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            /// <summary>
            /// Writes defaults first so every field that is not read later has a known value. It
            /// then overwrites option bytes, lock bits and OTP from the device, the protection byte
            /// and ID code in CmdProt mode, and the ICU-S byte when the device reports Valid.
            /// </summary>
            public void Read(IMultiSlice dataSlice)
            {
                // Reply buffer reused for each get command; each copy takes only the length
                // requested for that command.
                byte[] resultData = new byte[Rh850Rv40FConst.LB_LENGTH];

                // Only printed in the debug lines.
                UInt32 readDataLength = (UInt32) (dataSlice.NumberOfSlices * SliceSize);

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Entering Read Options: length {readDataLength:X}");
                // read the settings from flash with block length as used by S/A2
                //APARAM SETTINGS 0x00..0x7F

                // Default settings
                dataSlice.Data[0] = 0x00; // Protection Byte
                // The ID authentication byte always stays 0xFF in Read, since no command below
                // changes it.
                dataSlice.Data[Rh850Rv40FConst.ICU_S_OFFSET] = 0xFF; // ICU-S selection
                dataSlice.Data[Rh850Rv40FConst.ID_AUTH_OFFSET] = 0xFF; // IdOperation & IdAuthModeSelection
                dataSlice.Data[Rh850Rv40FConst.SPD_OFFSET] = 0xFF; // Serial Programming selection
                // The IDSEL byte likewise stays 0xFF.
                dataSlice.Data[Rh850Rv40FConst.IDSEL_OFFSET] = 0xFF; // ID Authentication Code

                //0x0030 ON ;management mask
                for (int i = 0; i < 32; i++)
                {
                    // The 32 bytes right after the 32 option bytes are set to 0xFF, covering
                    // OPBT_OFFSET+32 through OPBT_OFFSET+63.
                    dataSlice.Data[Rh850Rv40FConst.OPBT_OFFSET + 32 + i] = 0xFF; // algo managements mask
                }

                // 1. Optionbyte
                var response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.OPTION_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, resultData, 32);
                if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                // Device option bytes land at OPBT_OFFSET, the same place Program takes them from.
                Array.Copy(resultData, 0, dataSlice.Data, Rh850Rv40FConst.OPBT_OFFSET, 32);

                // 2. Lockbit
                response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.LOCKBIT_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, resultData, Rh850Rv40FConst.LB_LENGTH);
                if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                Array.Copy(resultData, 0, dataSlice.Data, Rh850Rv40FConst.LOCK_BIT_OFFSET, Rh850Rv40FConst.LB_LENGTH);

                // 3. OTP
                response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.OTP_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, resultData, Rh850Rv40FConst.LB_LENGTH);
                if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                // The OTP reply reuses resultData and overwrites the lock bit reply, which has
                // already been copied out.
                Array.Copy(resultData, 0, dataSlice.Data, Rh850Rv40FConst.OTP_BIT_OFFSET, Rh850Rv40FConst.LB_LENGTH);

                // 4. Protection byte
                // only if not blank 
                if (_deviceData.ProtectionMode == IdAuthMode.CmdProt) // not DEFAULT_MODE
                {
                    // Entered only when the cached ProtectionMode is CmdProt. In any other mode,
                    // byte 0 stays 0x00 and the ID code range is not written.
                    response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.PROTECTION_GET_CMD, null, 0, TIMEOUT_100_MSEC,
                        false, resultData, 1);
                    if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                    // Inverted as in Program, so a device value of 0x7F becomes 0x80 in the slice.
                    resultData[0] = (byte)~resultData[0]; // bit inverted
                    Array.Copy(resultData, 0, dataSlice.Data, 0, 1);

                    // 5. ID code
                    response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F.DeviceCommands.IDCODE_GET_CMD, null, 0, TIMEOUT_100_MSEC, false,
                        resultData, Rh850Rv40FConst.ID_CODE_LENGTH);
                    if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.AlgoSubError, $"DUT{_params.DutId} {response.ResponseString}");
                    // ID code bytes are stored at ID_OFFSET in the order received.
                    Array.Copy(resultData, 0, dataSlice.Data, Rh850Rv40FConst.ID_OFFSET, Rh850Rv40FConst.ID_CODE_LENGTH);
                }

                // More logic for ICU-S based parts
                if (_params.SupportsIcuSlaveFunction)
                {
                    // automatic protection decision by ICU-S function
                    if (_deviceData.IcuSlaveMode == IcuSlaveMode.Valid)
                    {
                        // 5104 ICU_S
                        dataSlice.Data[Rh850Rv40FConst.ICU_S_OFFSET] = 0x00;
                    }
                }

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Leaving Read Options: length {readDataLength:X}");
            }

            /// <summary>
            /// Starting a range needs no setup.
            /// </summary>
            public void BeginRange(IMemoryRegion region, Int64 startSliceIndex)
            {
            }

            /// <summary>
            /// The range CRCs are ignored.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
            }

            /// <summary>
            /// Backs Enabled and starts as true.
            /// </summary>
            private bool _enabled = true;

            public bool Optional => false;

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            /// <summary>
            /// Name under which the operation is listed.
            /// </summary>
            public string Name => "Read";

            /// <summary>
            /// Reading does not change the device.
            /// </summary>
            public bool ModifiesDevice => false;

            /// <summary>
            /// Always returns false and adds no errors.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Always false; it is virtual so that a subclass can supply a test.
            /// </summary>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Always returns null.
            /// </summary>
            public string Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// Always returns null.
            /// </summary>
            public string Put(string cmd)
            {
                return null;
            }
        }
        #endregion

        #region Properties

        // ProtectionByte & IdSelection contain all bits available in this area, however the RV40F API does not support some of them:
        // - TP (Bit 7 of APARAM byte #0) : Protection of APARAM image
        // - LSPC (Bit 1 of APARAM image byte # 5105): Write protection
        // The remaining bits are dummy bits that can be ignored (except when device development hardware is used,
        // see the alert in APARAM United User Manual)
        // The presentation Parameters provide a complete representation.

        /// <summary>
        /// Protection Byte - defines whether command protection shall be active or not.
        /// Bit 7 (TP) is not used.
        /// </summary>
        [ConfigurableAttribute("Protection Byte", ConfigurationAccess.ReadWrite, description: "Select prohibition of Read (0x80), Program (0x40), Block Erase (0x20) or combination. Default is 0x00 - no protection.", category: "RV40F", presentation: ConfigurationPresentation.Binary)]
        public ImageSpecialFeature ProtectionByte { get; set; }

        // OPBT0 - OPBT15
        [ConfigurableAttribute("OPBT0", ConfigurationAccess.ReadWrite, description: "OPBT0 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt0 { get; set; }
        /// <summary>
        /// OPBT1 to OPBT15 repeat OPBT0's pattern: each maps OPBT_LENGTH bytes at its OPBTn_OFFSET
        /// and defaults to 0xFFFFFFFF.
        /// </summary>
        [ConfigurableAttribute("OPBT1", ConfigurationAccess.ReadWrite, description: "OPBT1 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt1 { get; set; }
        [ConfigurableAttribute("OPBT2", ConfigurationAccess.ReadWrite, description: "OPBT2 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt2 { get; set; }
        [ConfigurableAttribute("OPBT3", ConfigurationAccess.ReadWrite, description: "OPBT3 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt3 { get; set; }
        [ConfigurableAttribute("OPBT4", ConfigurationAccess.ReadWrite, description: "OPBT4 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt4 { get; set; }
        [ConfigurableAttribute("OPBT5", ConfigurationAccess.ReadWrite, description: "OPBT5 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt5 { get; set; }
        [ConfigurableAttribute("OPBT6", ConfigurationAccess.ReadWrite, description: "OPBT6 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt6 { get; set; }
        [ConfigurableAttribute("OPBT7", ConfigurationAccess.ReadWrite, description: "OPBT7 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt7 { get; set; }
        [ConfigurableAttribute("OPBT8", ConfigurationAccess.ReadWrite, description: "OPBT8 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt8 { get; set; }
        /// <summary>
        /// The slice bytes at OPBT9_OFFSET are what Program sends with ICU_S_OPTION_SET_CMD, and
        /// what it places at buffer index 9 of the ICU master block.
        /// </summary>
        [ConfigurableAttribute("OPBT9", ConfigurationAccess.ReadWrite, description: "OPBT9 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt9 { get; set; }
        /// <summary>
        /// The OPBT10 bytes go to buffer index 1 of the ICU master block.
        /// </summary>
        [ConfigurableAttribute("OPBT10", ConfigurationAccess.ReadWrite, description: "OPBT10 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt10 { get; set; }
        /// <summary>
        /// The OPBT11 bytes go to buffer index 5 of that block.
        /// </summary>
        [ConfigurableAttribute("OPBT11", ConfigurationAccess.ReadWrite, description: "OPBT11 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt11 { get; set; }
        /// <summary>
        /// The OPBT12 bytes are sent alone with EXTENDED_OPTION1_SET_CMD on parts with the ICU
        /// master function.
        /// </summary>
        [ConfigurableAttribute("OPBT12", ConfigurationAccess.ReadWrite, description: "OPBT12 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt12 { get; set; }
        [ConfigurableAttribute("OPBT13", ConfigurationAccess.ReadWrite, description: "OPBT13 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt13 { get; set; }
        [ConfigurableAttribute("OPBT14", ConfigurationAccess.ReadWrite, description: "OPBT14 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt14 { get; set; }
        [ConfigurableAttribute("OPBT15", ConfigurationAccess.ReadWrite, description: "OPBT15 Bits[31:0]", category: "RV40F", presentation: ConfigurationPresentation.Hexadecimal)]
        public ImageSpecialFeature Opbt15 { get; set; }

        // Byte 5105 bit 0 (IDOP = 0 on devices with IdCode support; LSPC = 0 on other devices without IdCode support)
        /// <summary>
        /// ID Authentication Mode Selection.
        /// 0x00: IdCode setting is burned in flash memory (in addition to Protection byte setting).
        /// 0xFF: Protection settings are taken from the protection byte
        /// </summary>
        [ConfigurableAttribute("ID Authentication Mode", ConfigurationAccess.ReadWrite, description: "If set to 0x00, the ID code setting below is used in flash programming.",
             category: "RV40F", presentation: ConfigurationPresentation.Binary)]
        public ImageSpecialFeature IdAuthenticationModeSelection { get; set; }

        // IdCode 4623 bit 7 to 1
        [ConfigurableAttribute("ID Code", ConfigurationAccess.ReadWrite, description: "ID Code Bits[127:0]", category: "RV40F", presentation: ConfigurationPresentation.Binary)]
        public ImageSpecialFeatureReversedByteArray IdCode { get; set; }

        // Byte 5104: "automatic protection decision by ICU-S function"
        /// <summary>
        /// Selection of ICU-S option. Available for "ICU-S-enabled" devices only.
        /// The name is misleading: value 0xFF = "remains 0xFF"; 0x00 = "option is enabled"
        /// </summary>
        [ConfigurableAttribute("Set ICU-S", ConfigurationAccess.ReadWrite, description: "For devices with ICU-S feature: If set to 0x00, the ICU-S option is enabled", category: "RV40F", presentation: ConfigurationPresentation.Binary)]
        public ImageSpecialFeature SetIcusOptionSelection { get; set; }

        // Byte 5106
        /// <summary>
        /// Disabling the serial programming mode.
        /// 0x00: Disable serial programming mode
        /// 0xFF: Serial programming mode remains available after programming.
        /// </summary>
        [ConfigurableAttribute("Disable Serial Programming", ConfigurationAccess.ReadWrite, description: "If set to 0x00, the connection in serial programming mode is disabled.", category: "RV40F",
             presentation: ConfigurationPresentation.Binary)]
        public ImageSpecialFeature DisableSerialProgModeSelection { get; set; }

        // Byte 5119
        /// <summary>
        /// Id Authentication Selection. This setting is not supported yet.
        /// </summary>
        public ImageSpecialFeature IdSelection { get; set; }

        #endregion

        #region Interface IRegionValidation implementation
        /// <summary>
        /// Set once in the constructor and shared with all three operations; Validate uses it to
        /// set the ICU-S flag on AlgoRef.
        /// </summary>
        private Rh850Rv40FParms Rv40Params { get; }
        #endregion

        #endregion
    }
}
