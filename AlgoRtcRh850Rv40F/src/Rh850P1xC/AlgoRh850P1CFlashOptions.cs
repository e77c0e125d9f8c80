/*
 * Exposes the device's option settings as a memory region and gives it three operations that move
 * a fixed-layout slice image to and from the device through serial commands: a writer, a reader
 * and a verifier. Each operation finds its fields at fixed offsets from Rh850Rv40FConst inside one
 * slice. The writer and the verifier do all their work in BeginWrite. They walk the four 16-byte
 * option blocks, then the ID-code area (gated by the byte at ID_AUTH_OFFSET), then the lock-bit
 * and OTP blocks, then ICU-S handling. The reader first writes defaults into the slice and then
 * overwrites each field it reads from the device. A failed command throws a ViperException and
 * stops the remaining steps, so any settings already sent stay on the device.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using static AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoRtcRh850Rv40F.Rh850P1xC
{
    /// <summary>
    /// The region holds option settings rather than array data. The constructor's only job is to
    /// register the three operations that act on it.
    /// </summary>
    public class AlgoRh850P1CFlashOptions : MemoryRegionV4
    {
        /// <summary>
        /// One parameter object is shared by all three operations, so the command channel, DUT id
        /// and ICU-S flags they use always match.
        /// </summary>
        private Rh850Rv40FParms Rv40Params { get; }

        public AlgoRh850P1CFlashOptions(string name, long memoryMapOffset, long numSlices, long sliceSizeBytes, IDictionary<string, string> regionFeature, IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData) :
            base(name, numSlices, sliceSizeBytes, 0, 0xFF, sliceSizeBytes, false, memoryMapOffset, regionFeature)
        {
            // Must be assigned before the operations below are built, because each of them
            // receives Rv40Params.
            Rv40Params = parameters;
            // Operations are registered in write, read, verify order. All three get the same api,
            // parameters, device data object and slice size.
            Operations.Add(new AlgoRh850Rv40FWriteFlashOptions(api, Rv40Params, deviceData, sliceSizeBytes));
            Operations.Add(new AlgoRh850Rv40FReadFlashOptions(api, Rv40Params, deviceData, sliceSizeBytes));
            Operations.Add(new AlgoRh850Rv40FVerifyFlashOptions(api, Rv40Params, deviceData, sliceSizeBytes));
        }

        //ASF programming
        [Serializable]
        public class AlgoRh850Rv40FWriteFlashOptions : IConsumeDataV3
        {
            private Rh850Rv40FParms _params;
            private IAlgoFpgaApi _fpgaApi;
            private AlgoRh850Rv40FData _deviceData;
            /// <summary>
            /// These are recomputed at each BeginWrite and are used only in the debug trace lines.
            /// </summary>
            private uint _inputDataLength;
            private uint _deviceStartAddress;

            /// <summary>
            /// The number of bytes per slice. It is multiplied by slice counts and offsets to give
            /// byte lengths and addresses.
            /// </summary>
            public long SliceSize { get; set; }
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            public AlgoRh850Rv40FWriteFlashOptions(IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData, long pageSize)
            {
                _params = parameters;
                _fpgaApi = api;
                _deviceData = deviceData;
                SliceSize = pageSize;
            }

            /// <summary>
            /// Backs Enabled. It starts true, so the operation runs unless the host turns it off.
            /// </summary>
            private bool _enabled = true;

            // Called before writing each slice
            public void BeginWrite(IMultiSlice slice)
            {
                // Example: 2 slices of 0x100 bytes at slice offset 3 give length 0x200 and start
                // address 0x300. The uint casts drop any bits above 32.
                _inputDataLength = (uint)(slice.NumberOfSlices * SliceSize);
                _deviceStartAddress = (uint)(slice.SliceOffset * SliceSize);

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Entering BeginWrite (Program): start addr {_deviceStartAddress:X}, length {_inputDataLength:X}");

                MbApiResponse result;

                // A single 98-byte scratch buffer is reused by every command below. Each call
                // passes its own byte count, so bytes left over from an earlier step lie beyond
                // that count.
                byte[] buffer = new byte[96 + 2]; // 96 for USER_CFG and IDCODE, 2 for ICST_SEL_CODE.

                //OPBT0 to OPBT3
                for (byte i = 0; i < 4; i++)
                {
                    // Block i sits at OPBT_OFFSET + i*16; for example, block 2 starts 32 bytes in.
                    // Blocks 0 and 1 are skipped when all 16 of their bytes are blank, while
                    // blocks 2 and 3 are sent even if blank.
                    if ((i == 0 || i == 1) && Rh850Rv40FHelper.IsByteArrayBlank(slice.Data, (uint)(Rh850Rv40FConst.OPBT_OFFSET + i * 16), 16))
                    {
                        continue;
                    }

                    //When MY00157-01 data file with SPD_OFFSET = 0xFD and ICU-S area data, ICU-S select bit shall be 0.
                    if (_params.SupportsIcuSlaveFunction && (_deviceData.IcuSlaveMode == IcuSlaveMode.Valid) && (i == 2))
                    {
                        // Block 2 is left unwritten when the device supports ICU-S and the device
                        // data already reports ICU-S as valid.
                        Rh850Rv40FHelper.WriteDebugLine("Writing IDCODE. (Skipped for OPBT2, ICU-S Area)");
                        continue;
                    }

                    // The payload is the block index followed by the block's 16 bytes, 17 bytes in
                    // all.
                    buffer[0] = i;
                    Array.Copy(slice.Data, Rh850Rv40FConst.OPBT_OFFSET + i * 16, buffer, 1, 16);
                    result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.OPTION_SET_CMD, buffer, 17);
                    if (result.Fail)
                    {
                        // Blocks sent before a failing one have already been accepted by the
                        // device and are not rolled back.
                        throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                    }
                }

                // Protected mode (ID authentication mode for cut 1.0)
                // Use the bit 7 of protection byte to avoid the condition $FF
                Rh850Rv40FHelper.WriteDebugLine($" ID_AUTH_OFFSET: 0x{slice.Data[Rh850Rv40FConst.ID_AUTH_OFFSET]:X2}");
                // The branches depend on the byte at ID_AUTH_OFFSET. 0xFF sends the ID code and
                // then the protection byte; 0 sends ID_AUTH_SET below. Any other value takes
                // neither branch, so no ID data is sent.
                if (slice.Data[Rh850Rv40FConst.ID_AUTH_OFFSET] == 0xFF)
                {
                    // The ID code is the 96 bytes starting at ID_OFFSET, sent through a buffer of
                    // its own.
                    byte[] idAuthBuffer = new byte[96 + 2]; // 96 for USER_CFG and IDCODE, 2 for ICST_SEL_CODE.
                    Array.Copy(slice.Data, Rh850Rv40FConst.ID_OFFSET, idAuthBuffer, 0, 96);
                    result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.IDCODE_SET_CMD, idAuthBuffer, 96);
                    if (result.Fail)
                    {
                        throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                    }

                    //Protection byte
                    if (slice.Data[0] != 0)
                    {
                        // The protection byte is slice byte 0, and a zero value sends nothing. It
                        // is sent bit-inverted: 0x05 in the file goes out as 0xFA. The reader
                        // inverts it again, so a read-back image matches the file.
                        Array.Copy(slice.Data, 0, buffer, 0, 1);
                        Rh850Rv40FHelper.WriteDebugLine($" Protection Byte: 0x{buffer[0]:X2}");
                        buffer[0] = (byte)~buffer[0];
                        result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.PROTECTION_SET_CMD, buffer, 1);
                        if (result.Fail)
                        {
                            throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                        }
                    }
                }

                // Option byte setting
                //Command mode (BOTP mode for cut 1.0, command protection mode for cut 2.0)
                if (slice.Data[Rh850Rv40FConst.ID_AUTH_OFFSET] == 0)
                {
                    // In the zero case the same 96 bytes from ID_OFFSET go through ID_AUTH_SET
                    // instead of IDCODE_SET, and no protection byte is sent.
                    Array.Copy(slice.Data, Rh850Rv40FConst.ID_OFFSET, buffer, 0, 96);
                    result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.ID_AUTH_SET_CMD, buffer, 96);
                    if (result.Fail)
                    {
                        throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                    }
                }

                // Lock bits are sent only when the LB_LENGTH bytes at LOCK_BIT_OFFSET are not all
                // blank. An all-blank block leaves the device's lock bits untouched.
                if (!Rh850Rv40FHelper.IsByteArrayBlank(slice.Data, Rh850Rv40FConst.LOCK_BIT_OFFSET, Rh850Rv40FConst.LB_LENGTH))
                {
                    Array.Copy(slice.Data, Rh850Rv40FConst.LOCK_BIT_OFFSET, buffer, 0, Rh850Rv40FConst.LB_LENGTH);
                    result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.LOCKBIT_SET_CMD, buffer, Rh850Rv40FConst.LB_LENGTH);
                    if (result.Fail)
                    {
                        throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                    }
                }

                //OTP setting
                if (!Rh850Rv40FHelper.IsByteArrayBlank(slice.Data, Rh850Rv40FConst.OTP_BIT_OFFSET, Rh850Rv40FConst.LB_LENGTH))
                {
                    // OTP bits use the same length, LB_LENGTH, as the lock bits and follow the
                    // same skip-if-blank rule.
                    Array.Copy(slice.Data, Rh850Rv40FConst.OTP_BIT_OFFSET, buffer, 0, Rh850Rv40FConst.LB_LENGTH);
                    result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.OTP_SET_CMD, buffer, Rh850Rv40FConst.LB_LENGTH);
                    if (result.Fail)
                    {
                        throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                    }
                }

                Rh850Rv40FHelper.WriteDebugLine($" ICU_S select: 0x{slice.Data[Rh850Rv40FConst.ICU_S_OFFSET]:X2}");
                //For code flash whole area code erasing.
                if ((_params.SupportsIcuSlaveFunction) &&
                    (_deviceData.IcuSlaveMode == IcuSlaveMode.Invalid) &&
                    (_params.AlgoRef.IcuSlaveFunctionSelectedByCustomer == true))
                {
                    // ICU-S setup runs only when three things hold: the device supports ICU-S, the
                    // device data reports ICU-S as invalid, and the job selected ICU-S. Inside it,
                    // an ICU-S area not yet marked initialized is first programmed to all 0xFF and
                    // then verified.
                    if (_deviceData.IcuSlaveAreaInitialized == false)
                    {
                        //Erasing the last ICU-S writes area during IDLE mode.
                        byte[] erase = new byte[_params.IcuSlaveAreaSize];
                        // The fill pattern is one 0xFF byte for each byte of the ICU-S area, so
                        // its length equals IcuSlaveAreaSize.
                        for (int i = 0; i < erase.Length; i++)
                        {
                            erase[i] = 0xFF;
                        }
                        // ProgramFlashNoDma returns a raw status code, not an MbApiResponse, so it
                        // is compared against Rh850Rv40StatusCode.STATUS_OK. The error reports the
                        // inclusive address range start..start+size-1.
                        uint programResult = _params.AlgoSerialDesignRh850Rv40F.ProgramFlashNoDma(DeviceCommands.PROGRAM_CMD,
                                                   _params.IcuSlaveAreaStartAddress, _params.IcuSlaveAreaSize, erase);
                        // Enum.GetName returns null for a status code with no matching enum
                        // member, in which case the message carries only the hex value.
                        if (programResult != (uint)Rh850Rv40StatusCode.STATUS_OK)
                        {
                            throw new ViperException(ErrorCodes.ProgramFail, $"DUT{_params.DutId}: Program of ICU-S area failed with error " +
                                $"{Enum.GetName(typeof(Rh850Rv40StatusCode), programResult)} (0x{programResult:X}) " +
                                $"in address range 0x{_params.IcuSlaveAreaStartAddress:X}-0x{_params.IcuSlaveAreaStartAddress + _params.IcuSlaveAreaSize - 1:X}.");
                        }

                        // The same all-0xFF buffer is passed to VERIFY_CMD, so the device compares
                        // the area against the pattern that was just programmed.
                        programResult = _params.AlgoSerialDesignRh850Rv40F.ProgramFlashNoDma(DeviceCommands.VERIFY_CMD,
                                                  _params.IcuSlaveAreaStartAddress, _params.IcuSlaveAreaSize, erase);
                        if (programResult != (uint)Rh850Rv40StatusCode.STATUS_OK)
                        {
                            throw new ViperException(ErrorCodes.VerifyFail, $"DUT{_params.DutId}: Verify of ICU-S area failed with error " +
                                $"{Enum.GetName(typeof(Rh850Rv40StatusCode), programResult)} (0x{programResult:X}) " +
                                $"in address range 0x{_params.IcuSlaveAreaStartAddress:X}-0x{_params.IcuSlaveAreaStartAddress + _params.IcuSlaveAreaSize - 1:X}.");
                        }
                    }

                    // Setup the ICU-S code flash registers in case option byte command.
                    if (_params.IcuSlaveOptionByCommand)
                    {
                        //ICU-S selected IC setting.
                        Array.Copy(slice.Data, Rh850Rv40FConst.OPBT9_OFFSET, buffer, 0, Rh850Rv40FConst.OPBT_LENGTH);
                        // Sent only when IcuSlaveOptionByCommand is set. It takes OPBT_LENGTH
                        // bytes from OPBT9_OFFSET in the slice.
                        result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.ICU_S_OPTION_SET_CMD, buffer, Rh850Rv40FConst.OPBT_LENGTH);
                        if (result.Fail)
                        {
                            throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                        }
                    }

                    // This payload-free validate command runs every time the ICU-S branch is
                    // entered, whether or not the area needed initializing.
                    result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.ICU_S_VALIDATE_CMD, null, 0);
                    if (result.Fail)
                    {
                        throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                    }
                }

                // Option byte setting
                //Orphan mode (0x01 "reset and disable ID auth" for cut 1.0 and mass production for cut2.0)
                Rh850Rv40FHelper.WriteDebugLine($" SPD_OFFSET: 0x{slice.Data[Rh850Rv40FConst.ICU_S_OFFSET]:X2}");

                // Only a zero byte at SPD_OFFSET sends SP_DISABLE. It is the last device command
                // in BeginWrite, so every setting above has already been sent when it runs.
                if (slice.Data[Rh850Rv40FConst.SPD_OFFSET] == 0) //Protection mode for all mode.
                {
                    result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.SP_DISABLE_CMD, null, 0);
                    if (result.Fail)
                    {
                        throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                    }
                }

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Leaving BeginWrite (Program): start addr {_deviceStartAddress:X}, length {_inputDataLength:X}");
            }

            // Called after writing each slice
            public void EndWrite(IMultiSlice slice)
            {
            }

            // Called before a range of slices are written
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            // Called after a range of slices are written
            public void EndRange(int[] rangeCrc)
            {
            }

            /// <summary>
            /// Returns false and adds nothing to errors.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// False means the host cannot skip this operation as optional.
            /// </summary>
            public bool Optional => false;

            public bool Enabled { get => _enabled; set => _enabled = value; }

            /// <summary>
            /// The host shows the operation under this name.
            /// </summary>
            public string Name => "Program";

            /// <summary>
            /// True because this operation sends set commands to the device.
            /// </summary>
            public bool ModifiesDevice => true;

            /// <summary>
            /// Returns false. It is virtual, so a subclass can supply its own test.
            /// </summary>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Returns null for every message.
            /// </summary>
            public string Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// Returns null for every command.
            /// </summary>
            public string Put(string cmd)
            {
                return null;
            }
        }


        /// <summary>
        /// Reads each setting the writer would have sent and compares it with the slice. It throws
        /// VerifyFail on the first mismatch and never changes the device.
        /// </summary>
        [Serializable]
        public class AlgoRh850Rv40FVerifyFlashOptions : IConsumeDataV3
        {
            private Rh850Rv40FParms _params;
            private IAlgoFpgaApi _fpgaApi;
            private AlgoRh850Rv40FData _deviceData;
            private uint _inputDataLength;
            /// <summary>
            /// Recomputed at each BeginWrite and used only in the trace lines.
            /// </summary>
            private uint _deviceStartAddress;

            public long SliceSize { get; set; }
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            public AlgoRh850Rv40FVerifyFlashOptions(IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData, long pageSize)
            {
                _params = parameters;
                _fpgaApi = api;
                _deviceData = deviceData;
                SliceSize = pageSize;
            }

            private bool _enabled = true;

            // Called before writing each slice
            public void BeginWrite(IMultiSlice slice)
            {
                // Computed the same way as in the writer; for example, slice offset 3 at 0x100
                // bytes per slice gives address 0x300.
                _inputDataLength = (uint)(slice.NumberOfSlices * SliceSize);
                _deviceStartAddress = (uint)(slice.SliceOffset * SliceSize);

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Entering BeginWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLength:X}");

                MbApiResponse result;

                // The read buffer holds up to 98 bytes. The expected-value buffer has LB_LENGTH
                // bytes, and the ID check copies 96 bytes into it, so LB_LENGTH must be at least
                // 96.
                byte[] opBytReadBuffer = new byte[2 + 96]; //2 for IC code, 96 for OPBT, IDCODE, return
                byte[] opBytVerifyBuffer = new byte[Rh850Rv40FConst.LB_LENGTH]; //OPBT, IDCODE, option bytes and OTP bytes

                //OPBT0 to OPBT3
                byte[] OpBytParam = new byte[1];
                for (byte i = 0; i < 4; i++)
                {
                    // The skip rules copy the writer's, so only blocks the writer would have
                    // programmed are compared.
                    if ((i == 0 || i == 1) && Rh850Rv40FHelper.IsByteArrayBlank(slice.Data, (uint)(Rh850Rv40FConst.OPBT_OFFSET + i * 16), 16))
                    {
                        continue;
                    }

                    //When MY00157-01 data file with SPD_OFFSET = 0xFD and ICU-S area data, ICU-S select bit shall be 0.
                    if (_params.SupportsIcuSlaveFunction && (_deviceData.IcuSlaveMode == IcuSlaveMode.Valid) && (i == 2))
                    {
                        Rh850Rv40FHelper.WriteDebugLine("Writing IDCODE. (Skipped for OPBT2, ICU-S Area)");
                        continue;
                    }

                    // The request payload is just the block index, and the device returns 16 bytes
                    // into the read buffer.
                    OpBytParam[0] = i;
                    result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.OPTION_GET_CMD, OpBytParam, 1, TIMEOUT_100_MSEC, false,
                        opBytReadBuffer, 16);
                    if (result.Fail)
                    {
                        throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                    }

                    Array.Copy(slice.Data, Rh850Rv40FConst.OPBT_OFFSET + i * 16, opBytVerifyBuffer, 0, 16);
                    for (int j = 0; j < 16; j++)
                    {
                        if (opBytReadBuffer[j] != opBytVerifyBuffer[j])
                        {
                            // Each 16-byte block holds four 4-byte OPBT words. Example: block 1,
                            // byte 9 is reported as OPBT6 (1*4 + 9/4), position 1 (9 % 4).
                            throw new ViperException(ErrorCodes.VerifyFail, $" DUT{_params.DutId} OPBT{i * 4 + j / 4} mismatch at byte position {j % 4}. " +
                                $"Expected: 0x{opBytVerifyBuffer[j]:X2}, actual: 0x{opBytReadBuffer[j]:X2}");
                        }
                    }
                }

                //Read and Verify only if protection byte has no protection mode.
                if (slice.Data[Rh850Rv40FConst.ID_AUTH_OFFSET] == 0xFF)
                {
                    // The ID code is read back only when the bits selected by
                    // PROT_BYTE_READPROT_MSK are clear in the device data's protection byte;
                    // otherwise the comparison is skipped.
                    if ((_deviceData.ProtectionByte & Rh850Rv40FConst.PROT_BYTE_READPROT_MSK) == 0)
                    {

                        //User config and ID code
                        result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.IDCODE_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, opBytReadBuffer, 96);
                        if (result.Fail)
                        {
                            throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                        }

                        Array.Copy(slice.Data, Rh850Rv40FConst.ID_OFFSET, opBytVerifyBuffer, 0, 96);

                        for (int i = 0; i < 96; i++)
                        {
                            if (opBytReadBuffer[i] != opBytVerifyBuffer[i])
                            {
                                throw new ViperException(ErrorCodes.VerifyFail, $" DUT{_params.DutId} IDCODE mismatch at byte position {i}. " +
                                    $"Expected: 0x{opBytVerifyBuffer[i]:X2}, actual: 0x{opBytReadBuffer[i]:X2}");
                            }
                        }
                    }

                    //Protection byte
                    if (_params.JobProcess == Convert.ToInt32(JobProgVerifyProcess.ProgramVerify))
                    {
                        // In a program-then-verify job, slice byte 0 is compared with the
                        // protection byte held in device data. No read command is issued here.
                        if (_deviceData.ProtectionByte != slice.Data[0])
                        {
                            throw new ViperException(ErrorCodes.VerifyFail, $" DUT{_params.DutId} Protection Byte mismatch. " +
                                                                                $"Expected: 0x{slice.Data[0]:X2}, actual: 0x{_deviceData.ProtectionByte:X2}");
                        }
                    }
                }

                //Option bytes
                result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.LOCKBIT_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, opBytReadBuffer, Rh850Rv40FConst.LB_LENGTH);
                if (result.Fail)
                {
                    throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                }

                // Unlike the writer, the lock bits are compared even when the file's block is all
                // blank.
                Array.Copy(slice.Data, Rh850Rv40FConst.LOCK_BIT_OFFSET, opBytVerifyBuffer, 0, Rh850Rv40FConst.LB_LENGTH);

                for (int i = 0; i < Rh850Rv40FConst.LB_LENGTH; i++)
                {
                    if (opBytReadBuffer[i] != opBytVerifyBuffer[i])
                    {
                        throw new ViperException(ErrorCodes.VerifyFail, $" DUT{_params.DutId} Lock bit settings mismatch at byte position {i}. " +
                            $"Expected: 0x{opBytVerifyBuffer[i]:X2}, actual: 0x{opBytReadBuffer[i]:X2}");
                    }
                }

                //OTP bytes
                result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.OTP_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, opBytReadBuffer, Rh850Rv40FConst.LB_LENGTH);
                if (result.Fail)
                {
                    throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                }

                // OTP bytes are always compared too, over the same LB_LENGTH span.
                Array.Copy(slice.Data, Rh850Rv40FConst.OTP_BIT_OFFSET, opBytVerifyBuffer, 0, Rh850Rv40FConst.LB_LENGTH);

                for (int i = 0; i < Rh850Rv40FConst.LB_LENGTH; i++)
                {
                    if (opBytReadBuffer[i] != opBytVerifyBuffer[i])
                    {
                        throw new ViperException(ErrorCodes.VerifyFail, $" DUT{_params.DutId} OTP bit settings mismatch at byte position {i}. " +
                            $"Expected: 0x{opBytVerifyBuffer[i]:X2}, actual: 0x{opBytReadBuffer[i]:X2}");
                    }
                }

                //With ICUS settings, Verify OB normally but fail if OB ICUS selected bit is programmed
                //object conflicts with job settings.
                if (_params.SupportsIcuSlaveFunction && (_params.JobProcess == Convert.ToInt32(JobProgVerifyProcess.ProgramVerify)))
                {
                    // In a program-then-verify job on an ICU-S capable device, the device's ICU-S
                    // state must match the job's choice. Both kinds of mismatch throw ProgramFail,
                    // not VerifyFail.
                    if ((_deviceData.IcuSlaveMode == IcuSlaveMode.Valid) && (_params.AlgoRef.IcuSlaveFunctionSelectedByCustomer == false))
                    {
                        throw new ViperException(ErrorCodes.ProgramFail, $"DUT{_params.DutId}: ICU-S configuration is valid - it conflicts with the job settings!");
                    }
                    else if ((_deviceData.IcuSlaveMode == IcuSlaveMode.Invalid) && (_params.AlgoRef.IcuSlaveFunctionSelectedByCustomer == true))
                    {
                        throw new ViperException(ErrorCodes.ProgramFail, $"DUT{_params.DutId}: ICU-S configuration is not valid - it conflicts with the job settings!");
                    }
                }

                // Trace of the slice just verified, for matching against the entry line.
                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Leaving BeginWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLength:X}");
            }

            // Called after writing each slice
            public void EndWrite(IMultiSlice slice)
            {
            }

            // Called before a range of slices are written
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            // Called after a range of slices are written
            public void EndRange(int[] rangeCrc)
            {
            }

            /// <summary>
            /// Returns false and adds nothing to errors.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public bool Optional => false;

            public bool Enabled { get => _enabled; set => _enabled = value; }

            /// <summary>
            /// The host shows the operation under this name.
            /// </summary>
            public string Name => "Verify";

            /// <summary>
            /// False because this operation only issues get commands.
            /// </summary>
            public bool ModifiesDevice => false;

            /// <summary>
            /// Returns false. It is virtual, so a subclass can supply its own test.
            /// </summary>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Returns null for every message.
            /// </summary>
            public string Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// Returns null for every command.
            /// </summary>
            public string Put(string cmd)
            {
                return null;
            }
        }

        // ASF Read
        [Serializable]
        public class AlgoRh850Rv40FReadFlashOptions : IProduceDataV3
        {
            /// <summary>
            /// The number of bytes per slice; it is used only to compute the length shown in the
            /// trace.
            /// </summary>
            public long SliceSize { get; set; }
            private Rh850Rv40FParms _params;
            private IAlgoFpgaApi _fpgaApi;
            private AlgoRh850Rv40FData _deviceData;
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            /// <summary>
            /// Backs Enabled. It starts true, so the operation runs unless the host turns it off.
            /// </summary>
            private bool _enabled = true;

            /// <summary>
            /// Stores the shared parameters and device data; reading does all its work in Read.
            /// </summary>
            public AlgoRh850Rv40FReadFlashOptions(IAlgoFpgaApi api, Rh850Rv40FParms parameters, AlgoRh850Rv40FData deviceData, long pageSize)
            {
                _params = parameters;
                _fpgaApi = api;
                _deviceData = deviceData;
                SliceSize = pageSize;
            }

            // Called after reading each slice
            public void Read(IMultiSlice dataSlice)
            {
                // Builds a slice image in the layout the writer consumes. It writes defaults first
                // and then overwrites each field with data read from the device.
                MbApiResponse result;

                byte[] buffer = new byte[96 + 2]; // 96 for USER_CFG and IDCODE, 2 for ICST_SEL_CODE.

                // Used only in the trace lines.
                uint inputDataLength = (uint)(dataSlice.NumberOfSlices * SliceSize);

                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Entering Read Options: length {inputDataLength:X}");

                //FS Preparation
                dataSlice.Data[0] = 0;
                // Default values follow. The 0xFF at ID_AUTH_OFFSET makes the writer take its
                // ID-code path for this image, and the 0xFF at SPD_OFFSET keeps the writer from
                // sending SP_DISABLE.
                dataSlice.Data[Rh850Rv40FConst.ICU_S_OFFSET] = 0xFF;
                dataSlice.Data[Rh850Rv40FConst.ID_AUTH_OFFSET] = 0xFF;
                dataSlice.Data[Rh850Rv40FConst.SPD_OFFSET] = 0xFF;
                dataSlice.Data[Rh850Rv40FConst.IDSEL_OFFSET] = 0xFF;

                // 32 bytes starting at OPBT8_OFFSET are set to 0xFF. No command below reads them
                // back.
                for (int j = 0; j < 32; j++)
                {
                    dataSlice.Data[Rh850Rv40FConst.OPBT8_OFFSET + j] = 0xFF;
                }

                //OPBT0 to OPBT3
                byte[] OpBytParam = new byte[1];
                // Unlike the writer and the verifier, all four blocks are read, with no skip
                // rules.
                for (byte i = 0; i < 4; i++)
                {
                    OpBytParam[0] = i;
                    result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.OPTION_GET_CMD, OpBytParam, 1, TIMEOUT_100_MSEC, false, buffer, 16);
                    if (result.Fail)
                    {
                        throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                    }

                    // Block i lands at OPBT_OFFSET + i*16, the same place the writer takes it
                    // from.
                    Array.Copy(buffer, 0, dataSlice.Data, Rh850Rv40FConst.OPBT_OFFSET + i * 16, 16);
                }

                //Option bytes
                result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.LOCKBIT_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, buffer, Rh850Rv40FConst.LB_LENGTH);
                if (result.Fail)
                {
                    throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                }

                // Lock bits are copied back to LOCK_BIT_OFFSET, overwriting whatever the slice
                // held there.
                Array.Copy(buffer, 0, dataSlice.Data, Rh850Rv40FConst.LOCK_BIT_OFFSET, Rh850Rv40FConst.LB_LENGTH);

                //OTP bytes
                result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.OTP_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, buffer, Rh850Rv40FConst.LB_LENGTH);
                if (result.Fail)
                {
                    throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                }

                // OTP bits are copied back to OTP_BIT_OFFSET in the same way.
                Array.Copy(buffer, 0, dataSlice.Data, Rh850Rv40FConst.OTP_BIT_OFFSET, Rh850Rv40FConst.LB_LENGTH);

                //ID authentication mode of the device can be protected or not.
                if (_deviceData.ProtectionMode == IdAuthMode.CmdProt)
                {
                    //Protection bytes
                    result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.PROTECTION_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, buffer, 1);
                    // The protection byte and ID code are read only when the device data reports
                    // CmdProt. Otherwise byte 0 keeps its default of 0, and the ID area keeps
                    // whatever the slice already held.
                    if (result.Fail)
                    {
                        throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                    }

                    //bit inversion to comply the ASF inputdata spec
                    buffer[0] = (byte)~buffer[0];

                    // Example: a device value of 0xFA is stored in the slice as 0x05, undoing the
                    // inversion the writer applies.
                    Array.Copy(buffer, 0, dataSlice.Data, 0, 1);

                    //User config and ID code
                    result = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.IDCODE_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, buffer, 96);
                    if (result.Fail)
                    {
                        throw new ViperException(ErrorCodes.AlgoCommandError, $"DUT{_params.DutId} {result.ResponseString}");
                    }

                    // The 96 ID bytes are placed at ID_OFFSET, where both the writer and the
                    // verifier look for them.
                    Array.Copy(buffer, 0, dataSlice.Data, Rh850Rv40FConst.ID_OFFSET, 96);

                }

                // If ICU-S enable bit detect the ICU-S enable state, the OB read disables the ICU-S configuration setting(forcibly disable).
                // At this time, inputdata becomes the SPD_OFFSET = 0xFD settings.
                if (_params.SupportsIcuSlaveFunction)
                {
                    if (_deviceData.IcuSlaveMode == IcuSlaveMode.Valid)
                    {
                        // Overrides the 0xFF default at ICU_S_OFFSET when the device data reports
                        // ICU-S as valid.
                        dataSlice.Data[Rh850Rv40FConst.ICU_S_OFFSET] = 0;
                    }
                }

                // Trace of the slice just read, for matching against the entry line.
                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId}: Leaving Read Options: length {inputDataLength:X}");
            }

            // Called before reading a range of slices
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            // Called after reading a range of slices
            public void EndRange(int[] rangeCrc)
            {
            }

            /// <summary>
            /// False means the host cannot skip this operation as optional.
            /// </summary>
            public bool Optional => false;

            public bool Enabled { get => _enabled; set => _enabled = value; }

            /// <summary>
            /// The host shows the operation under this name.
            /// </summary>
            public string Name => "Read";
            public bool ModifiesDevice => false;

            /// <summary>
            /// Returns false and adds nothing to errors.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Returns false. It is virtual, so a subclass can supply its own test.
            /// </summary>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Returns null for every message.
            /// </summary>
            public string Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// Returns null for every command.
            /// </summary>
            public string Put(string cmd)
            {
                return null;
            }
        }

    }
}
