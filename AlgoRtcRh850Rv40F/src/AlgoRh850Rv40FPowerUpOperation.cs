using System;
using System.Collections.ObjectModel;
using System.Threading;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

using AlgoPhy;
using AlgoRtcRh850Rv40F;

namespace AlgoRtcRh850Rv40F
{
    [Serializable]
    public class AlgoRh850Rv40FPowerUpOperation : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private Rh850Rv40FParms _parms;
        #region Driver

        private IAlgoFpgaApi _fpgaApi;
        private bool _enabled = true;

        public float VddVoltage { get; set; }

        public float VioVoltage { get; set; }

        public AlgoRh850Rv40FPowerUpOperation(IAlgoFpgaApi fpgaApi, Rh850Rv40FParms parms) 
        {
            _fpgaApi = fpgaApi;
            _parms = parms;

            // CoreVoltage is held in millivolts and converted to volts here, so 1250 becomes 1.25
            // V. With the default of 0 the core supply would be asked for 0 V.
            VddVoltage = (float)_parms.CoreVoltage / 1000;
            // The I/O supply is fixed at 3.3 V and takes no value from the parameter set.
            VioVoltage = 3.3f;
        }

        /// <summary>
        /// Returns false as Rh850Rv40FPowerUpOperation is not optional. If true, Rh850Rv40FPowerUpOperation.Enabled=false before selection will automatically toggle the check box to true.
        /// </summary>
        public bool Optional { get { return false; } }

        /// <summary>
        /// If checked then this operation will be executed. If unchecked then it will be skipped.
        /// </summary>
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name { get { return "MCU Power Up"; } }

        /// <summary>
        /// true if the operation has side effects that alter the contents of the device. This is false for this operation because it is merely a power cycle.
        /// </summary>
        public bool ModifiesDevice { get { return false; } }
        public bool RunSerial { get { return false; } }

        #endregion

        /// <summary>
        /// Forces a known off state before powering up, so any pin levels left by an earlier run
        /// are cleared.
        /// </summary>
        public void Run()
        {
            #region Power Down
            _fpgaApi.MBControl(MBControlE.Deselect, true);

            //CLK & EX18
            _fpgaApi.SetPin("EX17", false); //UARTSEL0
            _fpgaApi.SetPin("EX18", false); //MCUOFF
            //RX & EX9
            //TX & EX1
            //RES & EX2
            _fpgaApi.SetPin("EX9", false); //MDT
            // The four mode pins MD0 to MD3 are driven low here, and this method never raises them
            // again.
            _fpgaApi.SetPin("EX11", false); //MD0 (SW3_1)
            _fpgaApi.SetPin("EX12", false); //MD1 (SW3_2)
            _fpgaApi.SetPin("EX13", false); //MD2 (SW3_3)
            _fpgaApi.SetPin("EX14", false); //MD3 (SW3_4)
            _fpgaApi.SetPin("EX1", false); //VDD 5V OFF
            _fpgaApi.SetPin("EX2", false); //RESB
            #endregion

            // VDD1
            _fpgaApi.VccPowerUp(VddVoltage);
            // VIO
            _fpgaApi.VioPowerUp(VioVoltage);

            // The mode pin and MCUOFF are raised only after both supplies are up. The 100 ms wait
            // lets the target settle before the next operation runs.
            _fpgaApi.SetPin("EX9", true); //MD Pin
            _fpgaApi.SetPin("EX18", true); //MCUOFF
            Thread.Sleep(100);
        }

        #region DriverInterface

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
            // Return any data;
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            // Process the parameter dat
            return null;
        }

        public string Get(string msg)
        {
            // return any data
            return null;
        }

        public string Put(string cmd)
        {
            // process the command
            return null;
        }

        #endregion
    }
}
