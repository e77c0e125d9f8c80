/*
 * Confirms that the connected device is the configured part. It first compares the device type
 * bytes already stored in the device data object against the expected type. It then builds an
 * expected signature from the configured device name and the per-area setup blocks. Next it reads
 * the real signature over the serial link and stores its name part back into the device data.
 * Finally it compares the signature byte by byte. The device type must already be in the device
 * data, as the initialize-device operation leaves it, and the first mismatch throws a
 * ViperException that names the position and both hex values.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization.Json;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.ViperApi;
using AlgoSerialDesignRtcRh850Rv40F;
using static AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F;

namespace AlgoRtcRh850Rv40F.Rh850Std
{
    /// <summary>
    /// Run is the only member that does work; Validate and Test return false, and the data exchange
    /// methods return null.
    /// </summary>
    [Serializable()]
    public class AlgoRh850StdIdCheck : IRun, IOperation
    {
        /// <summary>
        /// New instances start enabled; the value is only stored here and read back through
        /// Enabled.
        /// </summary>
        private bool _enabled = true;
        private Rh850Rv40FParms _params;
        private IAlgoFpgaApi _fpgaApi;
        /// <summary>
        /// Shared per-device state: Run reads DeviceType from it, so that must be set before Run,
        /// and writes DeviceName into it.
        /// </summary>
        private AlgoRh850Rv40FData _deviceData;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        public AlgoRh850StdIdCheck(IAlgoFpgaApi api, Rh850Rv40FParms parameter, AlgoRh850Rv40FData deviceData)
        {
            _fpgaApi = api;
            _params = parameter;
            _deviceData = deviceData;
        }

        public bool Optional
        {
            get
            {
                return false;
            }
        }

        public string Name
        {
            get
            {
                return "ID Check";
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }

        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        public void Run()
        {
            // Verify device type
            for (int loop = 0; loop < Rh850Rv40FConst.DEVICE_TYPE_CODE_LENGTH; loop++)
            {
                // Only the first DEVICE_TYPE_CODE_LENGTH bytes are compared, and the loop stops at
                // the first difference. For example, bytes differing at index 3 report position 3
                // with both values in two-digit hex.
                byte expectedValue = _params.DeviceType[loop];
                byte actualValue = _deviceData.DeviceType[loop];
                if (actualValue != expectedValue)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.DeviceTypeMismatch, $" DUT{_params.DutId} Device Type mismatch at position {loop}. Expected: 0x{expectedValue:X2}, actual: 0x{actualValue:X2}");
                }
            }

            // Check device signature
            byte[] expectedDeviceSignature = new byte[Rh850Rv40FConst.SIGNATURE_LENGTH];
            // Expected signature layout: the device name at offset 0, then each area's info block
            // at DEVICE_NAME_LENGTH + loop * DEVICE_AREA_INFO_LENGTH, so area 2 starts two block
            // lengths after the name. Any trailing bytes up to SIGNATURE_LENGTH stay zero.
            Array.Copy(_params.DeviceName, expectedDeviceSignature, Rh850Rv40FConst.DEVICE_NAME_LENGTH);
            for (int loop = 0; loop < Rh850Rv40FConst.DEVICE_AREA_COUNT; loop++)
            {
                Array.Copy(_params.DeviceAreaSetup[loop], 0, expectedDeviceSignature, Rh850Rv40FConst.DEVICE_NAME_LENGTH + loop * Rh850Rv40FConst.DEVICE_AREA_INFO_LENGTH, Rh850Rv40FConst.DEVICE_AREA_INFO_LENGTH);
            }

            byte[] actualDeviceSignature = new byte[Rh850Rv40FConst.SIGNATURE_LENGTH];
            // Sends no payload, waits up to 100 ms and reads SIGNATURE_LENGTH bytes straight into
            // actualDeviceSignature; a failed response aborts before any comparison.
            MbApiResponse mbResponse = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.SIGNATURE_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, actualDeviceSignature, Rh850Rv40FConst.SIGNATURE_LENGTH);
            if (mbResponse.Fail) throw new ViperExceptions.ViperException(ErrorCodes.SerialCommunicationError, $"DUT{_params.DutId} {mbResponse.ResponseString}");

            // The name is copied into the device data before the signature check, so it is
            // recorded even when the comparison below throws.
            _deviceData.DeviceName = new byte[Rh850Rv40FConst.DEVICE_NAME_LENGTH];
            Array.Copy(actualDeviceSignature, _deviceData.DeviceName, Rh850Rv40FConst.DEVICE_NAME_LENGTH);

            // Device name is given as ASCII string
            string devName = System.Text.Encoding.ASCII.GetString(_deviceData.DeviceName);

            Rh850Rv40FHelper.WriteDebugLine($"DUT{_params.DutId} Device Name: {devName}");

            // This full-length comparison covers both the name and every area block of the
            // expected layout built above.
            for (int loop = 0; loop < Rh850Rv40FConst.SIGNATURE_LENGTH; loop++)
            {
                if (actualDeviceSignature[loop] != expectedDeviceSignature[loop])
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.DeviceTypeMismatch, $" DUT{_params.DutId} Device Signature mismatch at position {loop}. Expected: 0x{expectedDeviceSignature[loop]:X2}, actual: 0x{actualDeviceSignature[loop]:X2}");
                }
            }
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
