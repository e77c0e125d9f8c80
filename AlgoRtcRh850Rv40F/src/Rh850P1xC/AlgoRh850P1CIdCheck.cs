/*
 * Checks that the connected device matches the expected part. It first compares the device type
 * bytes already held in the shared device data with the parameters. It then requests the signature
 * over the serial command interface and compares it byte by byte with an expected signature built
 * from the device name and the area setup entries. The device name from the reply is stored in the
 * device data and logged before that comparison, so it is kept even when the check then fails. Any
 * mismatch or failed command throws ViperException.
 */
using AlgoSerialDesignRtcRh850Rv40F;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using System;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using ViperExceptions;
using static AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F;

namespace AlgoRtcRh850Rv40F.Rh850P1xC
{
    [Serializable]
    public class AlgoRh850P1CIdCheck : IRun
    {
        private Rh850Rv40FParms _params = null;
        private IAlgoFpgaApi _fpgaApi = null;
        private AlgoRh850Rv40FData _deviceData = null;

        public bool Enabled { get => _enabled; set => _enabled = value; }
        public bool Optional => false;
        public string Name => "ID Check";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        private bool _enabled = true;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public AlgoRh850P1CIdCheck(IAlgoFpgaApi api, Rh850Rv40FParms parameter, AlgoRh850Rv40FData deviceData)
        {
            _fpgaApi = api;
            _params = parameter;
            _deviceData = deviceData;
        }

        public void Run()
        {
            byte[] responseData = new byte[Rh850P1CConst.SIGNATURE_LENGTH];

            // The loop length comes from the parameters, so _deviceData.DeviceType must hold at
            // least that many bytes or indexing throws. Extra actual bytes are ignored. If this
            // check fails, no signature command is sent.
            for (var i = 0; i < _params.DeviceType.Length; i++)
            {
                var expectedDeviceType = _params.DeviceType[i];
                var actualDeviceType = _deviceData.DeviceType[i];
                if (actualDeviceType != expectedDeviceType)
                {
                    throw new ViperException(ErrorCodes.IdMisMatch,
                        $" DUT{_params.DutId} Device Type mismatch at position {i}. Expected: 0x{expectedDeviceType:X2}, actual: 0x{actualDeviceType:X2}");
                }
            }

            // Unfilled bytes stay zero, so any signature bytes past the name and area entries must
            // read back as zero.
            var expectedSignature = new byte[Rh850P1CConst.SIGNATURE_LENGTH];
            System.Array.Copy(_params.DeviceName, expectedSignature, Rh850Rv40FConst.DEVICE_NAME_LENGTH);
            for(int i = 0; i < _params.DeviceAreaSetup.Length; i++)
            {
                // Entry i starts at DEVICE_NAME_LENGTH + i * DEVICE_AREA_INFO_LENGTH. Example:
                // entry 2 starts two info lengths after the end of the name.
                System.Array.Copy(_params.DeviceAreaSetup[i], 0, expectedSignature, Rh850Rv40FConst.DEVICE_NAME_LENGTH + i * Rh850Rv40FConst.DEVICE_AREA_INFO_LENGTH, Rh850Rv40FConst.DEVICE_AREA_INFO_LENGTH);
            }            

            var response = _params.AlgoSerialDesignRh850Rv40F.ExecuteCommand(AlgoSerialDesignRh850Rv40F.DeviceCommands.SIGNATURE_GET_CMD, null, 0, TIMEOUT_100_MSEC, false, responseData, (UInt32)responseData.Length);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.CommandFail, $"DUT{_params.DutId} {response.ResponseString}");
            }

            // A new array replaces any earlier name and is filled from the reply before the
            // signature is compared.
            this._deviceData.DeviceName = new byte[Rh850Rv40FConst.DEVICE_NAME_LENGTH];
            System.Array.Copy(responseData, this._deviceData.DeviceName, Rh850Rv40FConst.DEVICE_NAME_LENGTH);
            string deviceNameText = System.Text.Encoding.ASCII.GetString(_deviceData.DeviceName);
            Rh850Rv40FHelper.WriteDebugLine($"DUT{this._params.DutId} Device Name: {deviceNameText}");

            // The comparison runs over the whole reply, SIGNATURE_LENGTH bytes, and throws at the
            // first byte that differs.
            for (int i = 0; i < responseData.Length; i++)
            {
                if (responseData[i] != expectedSignature[i])
                {
                    throw new ViperException(ErrorCodes.IdMisMatch,
                        $" DUT{_params.DutId} Device Signature mismatch at position {i}. Expected: 0x{expectedSignature[i]:X2}, actual: 0x{responseData[i]:X2}");
                }
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // default for bool is false, the same value Validate returns.
            return default;
        }
        public byte[] GetData(byte[] dat) 
        { 
            return null; 
        }

        public byte[] PutData(byte[] dat) 
        {  
            return null; 
        }

        /// <summary>
        /// This method has no implementation due to the Device not exposing a dut power control pin.
        /// </summary>
        public string Get(string msg) { 
            return null; 
        }
        /// <summary>
        /// This method has no implementation due to the Device not exposing a dut power control pin.
        /// </summary>
        public string Put(string cmd) { 
            return null; 
        }
    }
}
