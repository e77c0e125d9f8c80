using System;
using System.Collections.ObjectModel;
using System.Threading;

using DataIO.Viper.DriverInterface.Driver;

using AlgoPhy;
using AlgoRtcRh850Rv40F;

namespace AlgoRtcRh850Rv40F
{
    /// <summary>
    /// Powers the target down in a fixed order: the serial-select pin first, then deselect, the
    /// control pins low, and only after that the I/O and core supplies.
    /// </summary>
    [Serializable]
    public class AlgoRh850Rv40FPowerDownOperation : IRun, IOperation
    {
        #region Driver

        private IAlgoFpgaApi _fpgaApi;
        private bool _enabled = true;

        public AlgoRh850Rv40FPowerDownOperation(IAlgoFpgaApi fpgaApi)
        {
            _fpgaApi = fpgaApi;
        }

        /// <summary>
        /// Returns false as Rh850Rv40FPowerDownOperation is not optional. If true, Rh850Rv40FPowerDownOperation.Enabled=false before selection will automatically toggle the check box to true.
        /// </summary>
        public bool Optional { get { return false; } }

        /// <summary>
        /// If checked then this operation will be executed. If unchecked then it will be skipped.
        /// </summary>
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name { get { return "MCU Power Down"; } }

        /// <summary>
        /// true if the operation has side effects that alter the contents of the device. This is false for this operation because it is merely a power cycle.
        /// </summary>
        public bool ModifiesDevice { get { return false; } }
        public bool RunSerial { get { return false; } }

        #endregion

        public void Run()
        {
            // Dropping UARTSEL0 first, with a 2 ms pause, lets the serial path settle before
            // deselect and the other pins are released.
            _fpgaApi.SetPin("EX17", false); //UARTSEL0
            System.Threading.Thread.Sleep(2);
            _fpgaApi.MBControl(MBControlE.Deselect, true);
            //CLK & EX18
            _fpgaApi.SetPin("EX18", false); //MCUOFF
            //RX & EX9
            _fpgaApi.SetPin("EX9", false); //MDT
            //RES & EX2
            _fpgaApi.SetPin("EX2", false); //RESB
            //TX & EX1
            _fpgaApi.SetPin("EX1", false); //VDD 5V OFF

            // Supplies are cut only after every driven pin is low, so no pin is left high against
            // an unpowered target.
            _fpgaApi.VioPowerDown();
            _fpgaApi.VccPowerDown();

            // The trailing wait keeps the target off for at least 25 ms before the next step can
            // power it again.
            Thread.Sleep(50); // at least 25 ms
        }

        #region DriverInterface

        /// <summary>
        /// Validate and Test always return false and never add to errors.
        /// </summary>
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
