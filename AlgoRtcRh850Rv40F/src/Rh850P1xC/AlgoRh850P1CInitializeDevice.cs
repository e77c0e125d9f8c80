/*
 * Brings an RH850 target into serial programming mode and records what it reports about itself.
 * Run loads the MicroBlaze byte code through the FPGA API and completes the start-up handshake. It
 * then resets the shared device-data record, enters programming mode and issues a fixed command
 * sequence: device type, flash ID check with CFID and DFID, frequency setting and inquiry, then
 * the authentication-mode query followed by either the serial password or a protection-byte read,
 * and finally an optional ICU-S mode probe. Every failing step throws a ViperException, so each
 * command runs only after all earlier ones succeeded, and the results end up in the
 * AlgoRh850Rv40FData given to the constructor.
 */
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoSerialDesignRtcRh850Rv40F;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;
using static AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F;

namespace AlgoRtcRh850Rv40F.Rh850P1xC
{
    /// <summary>
    /// Initialize Device
    /// </summary>
    [Serializable]
    public class AlgoRh850P1CInitializeDevice : IRun, IOperation
    {
        #region Private
        /// <summary>
        /// Used to load the byte code and, in the handshake, to read and write the MicroBlaze
        /// status and command words directly.
        /// </summary>
        private readonly IAlgoFpgaApi _fpgaApi;
        /// <summary>
        /// Supplies the serial design that executes every device command, plus the DUT id used in
        /// messages, the OSC and CPU frequencies, the maximum SCK frequency and the ICU-S support
        /// flag.
        /// </summary>
        private readonly Rh850Rv40FParms _params;
        /// <summary>
        /// Run overwrites DeviceType, ProtectionMode, ProtectionByte, IcuSlaveMode and
        /// IcuSlaveAreaInitialized on this shared object.
        /// </summary>
        private readonly AlgoRh850Rv40FData _deviceData;
        #endregion

        #region Configurables
#pragma warning disable CA1819 // Properties should not return arrays
        /// <summary>
        /// Sent reversed, so the MSB-first entry goes out LSB-first, and with its own length, so
        /// any length passes through; it is sent only when the device reports authentication mode
        /// 0x00.
        /// </summary>
        [Configurable("Authentication password - Byte Array ", ConfigurationAccess.Generic | ConfigurationAccess.Operation,
            "If serial programming is protected by ID code enter the correct ID (MSB-LSB) for authentication.", ConfigurationPresentation.HexArray)]
        public byte[] SerialPasswordId { get; set; }

        /// <summary>
        /// Reversed, then exactly Rh850P1CConst.ID_CODE_LENGTH bytes are copied into the flash ID
        /// payload: a shorter array makes Array.Copy throw, and a longer one contributes its last
        /// 32 bytes in reversed order. DataFlashId is handled the same way.
        /// </summary>
        [Configurable("CFID Code - Byte Array ", ConfigurationAccess.Generic | ConfigurationAccess.Operation,
            "Enter the password (MSB-LSB) for code flash access.", ConfigurationPresentation.HexArray)]
        public byte[] CodeFlashId { get; set; }

        [Configurable("DFID Code - Byte Array ", ConfigurationAccess.Generic | ConfigurationAccess.Operation,
            "Enter the password (MSB-LSB) for data flash access.", ConfigurationPresentation.HexArray)]
        public byte[] DataFlashId { get; set; }
#pragma warning restore CA1819 // Properties should not return arrays
        #endregion

        #region Constructor
        /// <summary>
        /// Construct an initialize device operation
        /// </summary>
        /// <param name="fpgaApi">fpgaApi</param>
        /// <param name="parameter">Hardware parameters</param>
        /// <param name="deviceData">Common data of the device type</param>
        public AlgoRh850P1CInitializeDevice(IAlgoFpgaApi fpgaApi, Rh850Rv40FParms parameter, AlgoRh850Rv40FData deviceData)
        {
            /* Set operation handles */
            _fpgaApi = fpgaApi;
            _params = parameter;
            _deviceData = deviceData;

            /* Set default properties */
            SerialPasswordId = new byte[]
            {
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF
            };

            // Defaults are 32 bytes of 0xFF each, matching Rh850P1CConst.ID_CODE_LENGTH, which the
            // FLASH_ID_CHECK_CMD copy below relies on.
            CodeFlashId = new byte[]
            {
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF
            };

            DataFlashId = new byte[]
            {
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF,
                0xFF, 0xFF, 0xFF, 0xFF
            };
        }
        #endregion

        #region Element Implementation
        private bool _enabled = true;
        /// <summary>
        /// Get optional flag
        /// </summary>
        public bool Optional => false;

        /// <summary>
        /// Get/Set enabled flag. Default value is True.
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        /// <summary>
        /// Name of this operation.
        /// </summary>
        public string Name => "Initialize Device";
        #endregion

        #region Operation Interface
        /// <summary>
        /// Get modifies device flag
        /// </summary>
        public bool ModifiesDevice => false;

        /// <summary>
        /// runs only in Serial RunType Mode, this is used to end the serial flow, execute or perform last step operations
        /// </summary>
        public bool RunSerial => false;

        /// <summary>
        /// Run initialize device procedure
        /// </summary>
        public void Run()
        {
            /* Local variables */
            byte ack = 0;
            // Reused buffer: bytes 0-3 hold the OSC frequency and 4-7 the CPU frequency for
            // FREQUENCY_SET_CMD, then byte 0 is reused as the ICU-S mode probe argument.
            var sendData = new byte[Rh850Rv40FConst.FREQ_INFO_LENGTH];

            /* Use helper function for serial programming */
            MicroBlazeHandler.LoadByteCode(_params.AlgoSerialDesignRh850Rv40F, _fpgaApi);

            // The byte code must answer the handshake before InitializeDevice or any command goes
            // through the serial design.
            HandshakeWithMbCodeAtStartup();

            // Reset before any step can fail, so after a throw the shared data shows no ICU-S
            // mode, an uninitialized ICU-S area, CmdProt and a zero protection byte instead of
            // values from an earlier run.
            _deviceData.IcuSlaveMode = IcuSlaveMode.Invalid;
            _deviceData.IcuSlaveAreaInitialized = false;
            _deviceData.ProtectionMode = IdAuthMode.CmdProt;
            _deviceData.ProtectionByte = 0;

            /* Enter Programming mode */
            var status = _params.AlgoSerialDesignRh850Rv40F.InitializeDevice(ref ack, _params.MaxSckFrequency);

            // Enum.GetName returns null for a status that is not a defined Rh850Rv40StatusCode,
            // leaving only the hex code in the message.
            if (status != (uint)Rh850Rv40StatusCode.STATUS_OK)
            {
                throw new ViperException(ErrorCodes.HwGenericError, $"DUT{_params.DutId}: Error entering programming mode. " +
                                                                    $"Error code {Enum.GetName(typeof(Rh850Rv40StatusCode), status)} (0x{status:X}).");
            }

            /* Check for successful connection */
            if (ack != 0xC1)
            {
                // 0xC1 is the only ack accepted as a live connection even when the status was
                // OK.
                throw new ViperException(ErrorCodes.HwGenericError, $"DUT{_params.DutId} failed: No communication with device.");
            }

            /* Get device information (supported device type)*/
            _deviceData.DeviceType = new byte[Rh850Rv40FConst.DEVICE_TYPE_LENGTH];
            // Fills the 24-byte device type block; the debug lines below read big-endian uint32
            // values at offsets 8, 12, 16 and 20, the last covering the block's final four bytes.
            var response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.DEVICE_TYPE_GET_CMD, null, 0x00,
                AlgoConst.ResponseDefaultTimeout, true, _deviceData.DeviceType, Rh850Rv40FConst.DEVICE_TYPE_LENGTH);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.HwGenericError, $"DUT{_params.DutId} {response.ResponseString}");
            }

            Logger.Info($"DUT{_params.DutId} Device type: {Rh850Rv40FHelper.ConvertByteArrayToString(_deviceData.DeviceType, ",0x")}");
            // For example, bytes 00 F4 24 00 at offset 8 are logged as 16000000 Hz.
            Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId} Max-Min OSC freq: {Rh850Rv40FHelper.UintFromByteArrayBigEndian(_deviceData.DeviceType, 8)}" +
                $" - {Rh850Rv40FHelper.UintFromByteArrayBigEndian(_deviceData.DeviceType, 12)} [Hz]");
            Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId} Max-Min CPU freq: {Rh850Rv40FHelper.UintFromByteArrayBigEndian(_deviceData.DeviceType, 16)}" +
                $" - {Rh850Rv40FHelper.UintFromByteArrayBigEndian(_deviceData.DeviceType, 20)} [Hz]");

            // 32 + 32 = 64 fits the byte cast; the array is 65 bytes because byte 0 holds the
            // leading value 0x03.
            byte commandLength = (byte)(Rh850P1CConst.ID_CODE_LENGTH * 2); // CFID + DFID
            var commandData = new byte[commandLength + 1];

            commandData[0] = 0x03;
            // CFID fills bytes 1-32 and DFID bytes 33-64.
            Array.Copy(CodeFlashId.Reverse().ToArray(), 0, commandData, 1, Rh850P1CConst.ID_CODE_LENGTH);
            Array.Copy(DataFlashId.Reverse().ToArray(), 0, commandData, 1 + Rh850P1CConst.ID_CODE_LENGTH, Rh850P1CConst.ID_CODE_LENGTH);
            response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.FLASH_ID_CHECK_CMD, commandData, (uint)(commandData.Length), AlgoConst.ResponseDefaultTimeout, true, null);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.HwGenericError, $"DUT{_params.DutId} {response.ResponseString}");
            }

            /* Set OSC freq value */
            Rh850Rv40FHelper.ByteArrayFromUintBigEndian(_params.OscFrequency, ref sendData, 0);
            // Together with the line above this packs both frequencies big-endian; an OscFrequency
            // of 16000000 (0x00F42400) gives 00 F4 24 00 in bytes 0-3.
            Rh850Rv40FHelper.ByteArrayFromUintBigEndian(_params.CpuFrequency, ref sendData, 4);
            var replyData = new byte[Rh850Rv40FConst.FREQ_INFO_LENGTH];
            // The reply uses the same 8-byte layout: CPU clock in bytes 0-3 and COM clock in bytes
            // 4-7.
            response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.FREQUENCY_SET_CMD, sendData, (uint)sendData.Length,
                AlgoConst.ResponseDefaultTimeout, true, replyData, Rh850Rv40FConst.FREQ_INFO_LENGTH);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.HwGenericError, $"DUT{_params.DutId} {response.ResponseString}");
            }

            Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId} CPU clock: {Rh850Rv40FHelper.UintFromByteArrayBigEndian(replyData, 0)} Hz, " +
                                            $"COM clock: {Rh850Rv40FHelper.UintFromByteArrayBigEndian(replyData, 4)} Hz");

            /* Set Standard  mode */
            response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.INQUIRY_CMD, null, 0,
                AlgoConst.ResponseDefaultTimeout * 10);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.HwGenericError, $"DUT{_params.DutId} {response.ResponseString}");
            }

            /* Get protection mode */
            var protection = new byte[4];
            // Only one reply byte is read into the four-byte buffer and only protection[0] is
            // used; the same buffer is reused for the protection-byte read.
            response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.ID_AUTH_MODE_GET_CMD, null, 0x00,
                AlgoConst.ResponseDefaultTimeout, false, protection, 1);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.HwGenericError, $"DUT{_params.DutId} {response.ResponseString}");
            }

            Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId} Protection Mode: 0x{protection[0]:X2}.");

            /* Send Password depending on protection mode */
            if (protection[0] == (byte)IdAuthMode.IdAuth)
            {
                // Only reply 0x00 reaches here; any other value, 0x55 included, leaves
                // ProtectionMode at the CmdProt set earlier and takes the protection-byte branch.
                _deviceData.ProtectionMode = IdAuthMode.IdAuth;
                response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.ID_AUTH_CHECK_CMD,
                    SerialPasswordId.Reverse().ToArray(), (uint)SerialPasswordId.Length, AlgoConst.ResponseDefaultTimeout * 10);

                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.HwGenericError, $"DUT{_params.DutId} {response.ResponseString}");
                }
            }
            /* Get protection byte */
            else
            {
                response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.PROTECTION_GET_CMD, null, 0x00,
                    AlgoConst.ResponseDefaultTimeout, false, protection, 1);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.HwGenericError, $"DUT{_params.DutId} {response.ResponseString}");
                }

                // The reply is inverted before storing, so 0x7F is stored as 0x80 and 0xFF as
                // 0x00.
                _deviceData.ProtectionByte = (byte)(~protection[0]);
                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId} Protection Byte: 0x{_deviceData.ProtectionByte:X2}.");
            }

            /* Get ICU mode */
            if (_params.SupportsIcuSlaveFunction)
            {
                /* Check if in invalid mode */
                sendData[0] = 0xFF;
                // Probes with 0xFF first; success means Invalid mode. A failed reply here is not
                // an error but leads to a second probe with 0x00, and Run throws only if both
                // fail. Bytes 1-7 of sendData still hold the CPU frequency, but only one byte is
                // sent.
                response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.ICU_S_MODE_CHECK_CMD, sendData, 1,
                    AlgoConst.ResponseDefaultTimeout * 10, false, null);
                if (!response.Fail)
                {
                    _deviceData.IcuSlaveMode = IcuSlaveMode.Invalid;
                }
                else
                {
                    /* Check if in valid mode*/
                    sendData[0] = 0x00;
                    response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(DeviceCommands.ICU_S_MODE_CHECK_CMD, sendData, 1,
                        AlgoConst.ResponseDefaultTimeout * 10, false, null);

                    if (!response.Fail)
                    {
                        _deviceData.IcuSlaveMode = IcuSlaveMode.Valid;
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.HwGenericError, $"DUT{_params.DutId} {response.ResponseString}. Unexpected ICU-S mode.");
                    }
                }

                // sendData[0] holds the probe that succeeded, 0xFF for Invalid or 0x00 for Valid,
                // which equal the IcuSlaveMode values.
                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId} ICU-S mode: 0x{sendData[0]:X2}.");
            }
        }
        /// <summary>
        /// Two-stage handshake: polls the status word up to 20 times for HS_CODE1, writes 0xF to
        /// the command word, polls up to 10 times for HS_CODE2, then writes 0x0. The reads follow
        /// each other with no delay, so the counts limit attempts rather than time, and each missed
        /// code throws HwCommError.
        /// </summary>
        public void HandshakeWithMbCodeAtStartup()
        {
            uint MbLifeSign = _fpgaApi.MBReadMemory(MbRegister.MB_DATA, false);

            // MbLifeSign keeps the last value read, so the check after the loop passes only if one
            // of the 20 reads returned HS_CODE1.
            for (int retry = 0; retry < 20; retry++)
            {
                MbLifeSign = _fpgaApi.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                if (MbLifeSign == MbRegister.HS_CODE1)
                {
                    break;
                }
            }
            if (MbLifeSign != MbRegister.HS_CODE1)
            {
                throw new ViperException(ErrorCodes.HwCommError, $"Dut {_params.DutId}: RH850-RV40F-CSI MB - ByteCode did not start up. ");
            }

            /* Clear DONE_FLAG */
            _fpgaApi.MBWriteMemory(0xF, MbRegister.MB_COMMAND_WORD, false);
            for (int retry = 0; retry < 10; retry++)
            {
                MbLifeSign = _fpgaApi.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                if (MbLifeSign == MbRegister.HS_CODE2)
                {
                    break;
                }
            }
            if (MbLifeSign != MbRegister.HS_CODE2)
            {
                throw new ViperException(ErrorCodes.HwCommError, $"Dut {_params.DutId}: RH850-RV40F-CSI MB - ByteCode did not react to first initial handshake. ");
            }
            /* Exit first branch for one handshake back */
            _fpgaApi.MBWriteMemory(0x0, MbRegister.MB_COMMAND_WORD, false);

            MbLifeSign = _fpgaApi.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
        }


        /// <summary>
        /// Validate properties
        /// </summary>
        /// <param name="errors">Validation errors</param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns false and adds nothing to errors.
            return false;
        }

        /// <summary>
        /// Execute Test
        /// </summary>
        /// <param name="errors">Errors occurred during test</param>
        /// <returns></returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Returns false without running anything; being virtual, a subclass can replace it.
            return false;
        }

        /// <summary>
        /// Get device data. Not supported. Always returns null.
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Send device data. Not supported. Always returns null.
        /// </summary>
        /// <param name="dat">Data bytes</param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }
        /// <summary>
        /// Get device data. Not supported. Always returns null.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Send device data. Not supported. Always returns null.
        /// </summary>
        /// <param name="cmd">Command string</param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return null;
        }
        #endregion Operation Interface

        #region Logger
        /// <summary>
        /// Logger shared by all elements.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #endregion
    }
}
