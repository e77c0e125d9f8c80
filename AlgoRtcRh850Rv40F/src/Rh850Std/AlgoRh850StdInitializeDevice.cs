/*
 * Brings a device into serial programming mode and records what it learns in the shared device
 * data object. It loads the MicroBlaze byte code and handshakes with it through shared memory
 * words. It then resets the cached protection and ICU-S state and enters programming mode at the
 * configured maximum SCK frequency. After that it reads the device type, sets the oscillator and
 * CPU frequencies, and sends an inquiry. It reads the authentication mode and either authenticates
 * with the password or reads the protection byte. When the part supports it, it also checks ICU-S
 * mode. Every failing step throws a ViperException, so later steps run only after the earlier ones
 * have succeeded.
 */
using System;
using AlgoFoundation;
using AlgoPhy;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoBase;
using AlgoSerialDesignRtcRh850Rv40F;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.ViperApi;
using DataIO.Logger;

using ViperExceptions;
using static AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F;

namespace AlgoRtcRh850Rv40F.Rh850Std
{
    /// <summary>
    /// Run is the only member with device traffic; Validate and Test return false, and the data
    /// exchange methods return null.
    /// </summary>
    [Serializable()]
    public class AlgoRh850StdInitializeDevice : IRun, IOperation
    {
        private IAlgoFpgaApi _fpgaApi;
        private Rh850Rv40FParms _params;        
        private AlgoRh850Rv40FData _deviceData;
        private bool _enabled = true;

        /// <summary>
        /// The password is entered MSB first and sent reversed; its length is sent as given, with
        /// no length check here.
        /// </summary>
        [ConfigurableAttribute("Authentication password - Byte Array ", ConfigurationAccess.Access, "If serial programming is protected by ID code enter the correct ID (MSB-LSB) for authentication.", ConfigurationPresentation.Default)]
        public byte[] SerialPasswordId { get; set; }

        public AlgoRh850StdInitializeDevice(IAlgoFpgaApi fpgaApi, Rh850Rv40FParms parameter, AlgoRh850Rv40FData deviceData)
        {
            _fpgaApi = fpgaApi;
            _params = parameter;
            _deviceData = deviceData;
            // The default password is sixteen 0xFF bytes.
            SerialPasswordId = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Initialize Device"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }        
        
        public void Run()
        {            
            // ack is filled by InitializeDevice through ref. txBuf later holds two big-endian
            // uints, the oscillator frequency at offset 0 and the CPU frequency at offset 4, so
            // FREQ_INFO_LENGTH must be at least 8.
            byte ack = 0;
            byte[] txBuf = new byte[Rh850Rv40FConst.FREQ_INFO_LENGTH];

            // Load byte code
            MicroBlazeHandler.LoadByteCode(_params.AlgoSerialDesignRh850Rv40F, _fpgaApi);

            /* Check alive */
            HandshakeWithMbCodeAtStartup();

            // Clear status information (restore the default settings).
            _deviceData.IcuSlaveMode = IcuSlaveMode.Invalid;
            // The cached state is reset before any device command, so values from an earlier run
            // do not survive when a later step throws.
            _deviceData.IcuSlaveAreaInitialized = false;
            _deviceData.ProtectionMode = IdAuthMode.CmdProt;
            _deviceData.ProtectionByte = 0;

            // A non-zero status is reported by its Rh850Rv40StatusCode name plus hex. If the value
            // has no enum name, Enum.GetName returns null and only the hex part is informative.
            uint status = _params.AlgoSerialDesignRh850Rv40F.InitializeDevice(ref ack, _params.MaxSckFrequency);
            if (status != 0)
            {
                throw new ViperException(ErrorCodes.SerialCommunicationError,
                    $"DUT{_params.DutId}: Error entering programming mode. Error code {Enum.GetName(typeof(Rh850Rv40StatusCode), status)} (0x{status:X}).");
            }

            // Even with status 0, the device must answer 0xC1 to count as communicating.
            if (ack != 0xC1)
            {
                throw new ViperException(ErrorCodes.SerialCommunicationError, $"DUT{_params.DutId} failed: No communication with device.");
            }

            // Read the PE ver. command. This command reads the type information (eight bytes) that identifies the device.
            _deviceData.DeviceType = new byte[Rh850Rv40FConst.DEVICE_TYPE_LENGTH];
            // A fresh DEVICE_TYPE_LENGTH array is read here; the ID check operation later compares
            // its leading bytes.
            MbApiResponse mbResponse = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.DEVICE_TYPE_GET_CMD, null, 0, TIMEOUT_100_MSEC, true, _deviceData.DeviceType, Rh850Rv40FConst.DEVICE_TYPE_LENGTH);
            if (mbResponse.Fail) throw new ViperException(ErrorCodes.SerialCommunicationError, $"DUT{_params.DutId} {mbResponse.ResponseString}");

            Logger.Info($"DUT{_params.DutId} Device type: {Rh850Rv40FHelper.ConvertByteArrayToString(_deviceData.DeviceType, ",0x")}");

            // The device type response carries big-endian uints at offsets 8, 12, 16 and 20
            // (max/min oscillator, max/min CPU frequency), so DEVICE_TYPE_LENGTH must reach at
            // least 24 bytes.
            Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId} Max-Min OSC freq: {Rh850Rv40FHelper.UintFromByteArrayBigEndian(_deviceData.DeviceType, 8)} - {Rh850Rv40FHelper.UintFromByteArrayBigEndian(_deviceData.DeviceType, 12)} [Hz]");
            Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId} Max-Min CPU freq: {Rh850Rv40FHelper.UintFromByteArrayBigEndian(_deviceData.DeviceType, 16)} - {Rh850Rv40FHelper.UintFromByteArrayBigEndian(_deviceData.DeviceType, 20)} [Hz]");

            // Write the RCSET command
            Rh850Rv40FHelper.ByteArrayFromUintBigEndian(_params.OscFrequency, ref txBuf, 0);
            // For example, an OscFrequency of 16000000 (0x00F42400) is written as bytes 00 F4 24
            // 00 at offsets 0 to 3.
            Rh850Rv40FHelper.ByteArrayFromUintBigEndian(_params.CpuFrequency, ref txBuf, 4);

            byte[] rxBuf = new byte[Rh850Rv40FConst.FREQ_INFO_LENGTH];
            // The device answers with the clocks it actually set, with the CPU clock at rxBuf
            // offset 0 and the COM clock at offset 4.
            mbResponse = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.FREQUENCY_SET_CMD, txBuf, Rh850Rv40FConst.FREQ_INFO_LENGTH, TIMEOUT_100_MSEC, true, rxBuf, Rh850Rv40FConst.FREQ_INFO_LENGTH);
            if (mbResponse.Fail) throw new ViperException(ErrorCodes.SerialCommunicationError, $"DUT{_params.DutId} {mbResponse.ResponseString}");

            Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId} CPU clock: {Rh850Rv40FHelper.UintFromByteArrayBigEndian(rxBuf, 0)} Hz, COM clock: {Rh850Rv40FHelper.UintFromByteArrayBigEndian(rxBuf, 4)} Hz");

            // Write the WRITE command. (Erase the flash memory)
            mbResponse = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.INQUIRY_CMD, null, 0, TIMEOUT_1_SEC, false, null, 0);
            // The inquiry has no payload and no response data, and it waits up to 1 s; only its
            // success is checked.
            if (mbResponse.Fail) throw new ViperException(ErrorCodes.SerialCommunicationError, $"DUT{_params.DutId} {mbResponse.ResponseString}");

            // Write the PRAS command with a request for non-reset mode. Check protection mode
            byte[] resp = new byte[4];
            // resp has four bytes but only one is requested here; the same buffer is reused by the
            // protection and ICU-S steps below.
            mbResponse = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.ID_AUTH_MODE_GET_CMD, null, 0, TIMEOUT_100_MSEC, false,
                resp, 1);
            if (mbResponse.Fail) throw new ViperException(ErrorCodes.SerialCommunicationError, $"DUT{_params.DutId} {mbResponse.ResponseString}");
            Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId} Protection Mode: 0x{resp[0]:X2}.");

            // A mode byte of 0 selects ID authentication. Reverse() sends a reversed copy and
            // leaves SerialPasswordId unchanged, so entered bytes 01 02 … 10 go out as 10 … 02 01.
            if (resp[0] == 0) // normal protection mode     
            {
                // Perform authentication
                _deviceData.ProtectionMode = IdAuthMode.IdAuth;
                mbResponse = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.ID_AUTH_CHECK_CMD, 
                    SerialPasswordId.Reverse().ToArray(), (uint)SerialPasswordId.Length, TIMEOUT_1_SEC, false, null, 0);
                if (mbResponse.Fail) throw new ViperException(ErrorCodes.SerialCommunicationError, $"DUT{_params.DutId} {mbResponse.ResponseString}");
            }
            else // ICU-S protection mode, read number of allowed attempts
            {
                mbResponse = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.PROTECTION_GET_CMD, null, 0,
                    TIMEOUT_100_MSEC, false, resp, 1);
                if (mbResponse.Fail) throw new ViperException(ErrorCodes.SerialCommunicationError, $"DUT{_params.DutId} {mbResponse.ResponseString}");

                // The stored protection byte is the bitwise complement of the response; for
                // example, a reply of 0xFC is stored as 0x03.
                _deviceData.ProtectionByte = (byte)~resp[0];
                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId} Protection Byte: 0x{_deviceData.ProtectionByte:X2}.");
            }

            // Check ICU_Slave mode
            if (_params.SupportsIcuSlaveFunction)
            {
                // First check if ICU-S mode is already selected.
                resp[0] = 0xFF;
                // The single byte in resp is sent as the check value. 0xFF is tried first, and if
                // that fails the code retries with 0x00; only a failure of both throws.
                mbResponse = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.ICU_S_MODE_CHECK_CMD, resp, 1, TIMEOUT_1_SEC, 
                    false, null, 0);
                if (mbResponse.Fail) // Device has not been set to the ICU-S mode.
                {
                    _deviceData.IcuSlaveMode = IcuSlaveMode.Invalid;

                    // Check factory setting
                    resp[0] = 0x00;
                    mbResponse = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.ICU_S_MODE_CHECK_CMD, 
                        resp, 1, TIMEOUT_1_SEC, false, null, 0);
                    if (!mbResponse.Fail)
                        _deviceData.IcuSlaveMode = IcuSlaveMode.Valid;
                    else
                        throw new ViperException(ErrorCodes.SerialCommunicationError, $"DUT{_params.DutId} {mbResponse.ResponseString}. Unexpected ICU-S mode.");                    
                }
                // resp[0] holds the last value sent: 0xFF when the first check passed, 0x00 when
                // the second one did.
                Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId} ICU-S mode: 0x{resp[0]:X2}.");
            }
        }

        /// <summary>
        /// Polls the MicroBlaze status word at byte address 4 * 2047 = 8188 up to 20 times for the
        /// startup code. It then writes the master-init command to the command word at 8184 and
        /// polls up to 10 more times for the acknowledgement, then clears the command word. The
        /// polls have no delay, so the time allowed depends only on read latency, and either
        /// timeout throws MbHandshakeError.
        /// </summary>
        public void HandshakeWithMbCodeAtStartup()
        {
            const int CODE_StartUP = 0x120055AA;
            const int ADDR_CHECKBYTE = 4 * 2043;
            const int CHECKBYTE_RSV_40F = 4 * 2047;
            const int CODE_MASTER_INIT = 0x0000000f;
            const int ADDR_MB_CMD = 4 * 2046;
            const int DATA_MASTER_INIT = 0x6700AA55;

            uint mbLifeSign = _fpgaApi.MBReadMemory(ADDR_CHECKBYTE, false);

            for (int i = 0; i < 20; i++)
            {
                mbLifeSign = _fpgaApi.MBReadMemory(CHECKBYTE_RSV_40F, false);
                if (mbLifeSign == CODE_StartUP)
                    break;
            }

            if (mbLifeSign != CODE_StartUP)
            {
                throw new ViperException(ErrorCodes.MbHandshakeError, $"Dut {_params.DutId}: RH850-RV40F-CSI MB - ByteCode did not start up. ");
            }
            _fpgaApi.MBWriteMemory(CODE_MASTER_INIT, ADDR_MB_CMD, false);

            for (int i = 0; i < 10; i++)
            {
                mbLifeSign = _fpgaApi.MBReadMemory(CHECKBYTE_RSV_40F, false);
                if (mbLifeSign == DATA_MASTER_INIT)
                    break;
            }
            if (mbLifeSign != DATA_MASTER_INIT)
            {
                throw new ViperException(ErrorCodes.MbHandshakeError, $"Dut {_params.DutId}: RH850-RV40F-CSI MB - ByteCode did not react to first initial handshake. ");
            }

            // Clearing the command word after the acknowledgement leaves the byte code idle for
            // the commands that Run sends next.
            _fpgaApi.MBWriteMemory(0, ADDR_MB_CMD, false);
            mbLifeSign = _fpgaApi.MBReadMemory(CHECKBYTE_RSV_40F, false);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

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

        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
    }
}
