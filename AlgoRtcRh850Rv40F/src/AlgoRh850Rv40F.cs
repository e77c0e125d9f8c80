using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoSerialDesignRtcRh850Rv40F;
using DataIO.Logger;
using DataIO.Viper.DriverBase.AlgorithmFP;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoRtcRh850Rv40F
{
    [Serializable]
    public class AlgoRh850Rv40F : BaseAlgo, IDriverOperationQueue, IFileLoader
    {
        [Configurable("ICU-S selection placeholder",
            ConfigurationAccess.ReadWriteVisible, "no need to modify",
            ConfigurationPresentation.ReadOnly)]
        public bool IcuSlaveFunctionSelectedByCustomer { get; set; }

        [Configurable("Core Voltage in mV", ConfigurationAccess.ReadWriteVisible,
            "nominal value in mV")]
        public uint CoreVoltage { get; set; }

        [Configurable("SCK frequency in Hz", ConfigurationAccess.ReadWriteVisible,
            "Maximum SCK frequency")]
        public uint MaxSckFrequency { get; set; }

        [Configurable("OSC frequency in Hz", ConfigurationAccess.ReadWriteVisible,
            "OSC frequency in Hz")]
        public uint OscFrequency { get; set; }

        [Configurable("CPU frequency in Hz", ConfigurationAccess.ReadWriteVisible,
            "CPU frequency in Hz")]
        public uint CpuFrequency { get; set; }

        [Configurable("Device Type - Byte Array", ConfigurationAccess.ReadWriteVisible,
            "First 8 bytes of Type record", ConfigurationPresentation.HexByteArray)]
        public byte[] DeviceType { get; set; }

        [Configurable("Device Name - Byte Array", ConfigurationAccess.ReadWriteVisible,
            "First 16 bytes of Signature", ConfigurationPresentation.HexByteArray)]
        public byte[] DeviceName { get; set; }

        [Configurable("Highest Code Flash Address for erasing", ConfigurationAccess.ReadWriteEnabled,
            "If necessary, restrict the code flash area to be erased.", ConfigurationPresentation.HexString)]
        public uint HighestAddressForErasing { get; set; }

        [ProcessAttributes("Erase Selection:", "It will enable or disable the Erase All Blocks operation",
            typeof(JobBceProcessErase))]
        public Enum JobBceProcessEnum { get; set; }

        [ProcessAttributes("Verify method:", "Select between standard (word-by-word) and CRC32 verify methods.",
            typeof(Rv40AlgoVerifyModeSelection))]
        public Rv40AlgoVerifyModeSelection VerifyModeSelection { get; set; }

        #region Constructor

        public AlgoRh850Rv40F()
        {
            // !! Set DriverFamilyFlag acc. your Uesing !!
            FamilyFlag = DriverFamilyFlag.Production;
            // || Set driver release status
            ReleaseStatus = DriverReleaseStatus.Alpha;
            // || Set driver's manufacturer
            Manufacturer = ManufacturerList.Renesas;
            // || Set driver name
            Name = "RTC RH850 RV40F support";

            // ||Driver features, separated by commas
            DriverFeature = "Code flash,data flash,device settings";
            // ||Key words (no empty spaces, separated by semicolons)
            Keywords = "RH850 RV40F";

            // read the device ID from checked-out MCUs !!! Verify on a couple of checked-out MCUs !!!
            DeviceId = 0x6668; //= 26.216d
            MemorySize = "3MByte";

            // ||Device package on which the driver can be used
            DevicePackage = "LQFP-144";
            // ||Pin map on which the driver can be used; indexed by DriverHardwareVersion class
            AdapterListString = "140114";
            // ||Display string in left menu pane and in device drop-down box
            DeviceMenuName = "R7F701564-AFP";
            // ||Optional list of part names which this driver supports (e.g. for MPC560x)
            PartNamesString = "R7F701564-AFP";

            AlgoTypeVersion = 0x0000;
            Version = 0x0000;
            AlgoFlavor = 0x0001;

            IcuSlaveFunctionSelectedByCustomer = false;

            // ||Core related parameters
            CoreVoltage = 1200; // check on data sheet
            IoVoltageLevels = VoltageLevels.Voltage3V3;

            // ||Interface related parameters
            MaxSckFrequency = 5000000; // Max 5 MHz and max MCLK/6. For F1L this frequency is 10 MHz
            OscFrequency = 16000000; // 16 MHz
            CpuFrequency = 120000000; // 120 MHz

            // Driver ID = DeviceId_Version_AlgoTypeVersion_AlgoFlavor !! Don't change !!
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // The PinResourceFilter must match the pin names as defined in the CNF file
            PinResourceFilter = new[] { "EX1", "EX2", "EX9", "EX10", "EX11", "EX12", "EX13", "EX14",
                "EX17", "EX18" };

            // initialize job selections
            JobProcessEnum = JobProgVerifyProcess.ProgramOnly;
            // These defaults set the initial job choices: erase is on, and verify uses CRC32.
            JobBceProcessEnum = JobBceProcessErase.EraseOnly;
            VerifyModeSelection = Rv40AlgoVerifyModeSelection.Crc32;

            // restrict CODE flash erase area.
            HighestAddressForErasing = 0xffffffff;

            // Init version information
            AlgoVersioning = new AlgoVersioning("MB_3_V03");

            // Init performance information
            AlgoPerformance = new AlgoPerformance();

            // message displayed to user on the product info page
            FootNotes = @"Support for RTC RH850 (1st gen.) micro-controller.";
        }

        #endregion

        #region Accessors

        public Rh850Rv40FParms Rv40FParms { get; set; }
        public AlgoRh850Rv40FData AlgoRh850Rv40FData { get; set; }

        #endregion

        public override void Init()
        {
        }

        #region file loading

        public string[] GetFileExtensions()
        {
            return new[] {"*.rpi"};
        }

        public Tuple<bool, string> DetectTranslatedImage(string filePath)
        {
            // An .rpi file is first recognised by content and then CRC-checked. A file without a
            // CRC is still accepted, but with a warning text.
            if (Rh850Rv40FHelper.DetectRpiFile(filePath))
            {
                int validateRes = Rh850Rv40FHelper.ValidateRpiFile(filePath);
                // ValidateRpiFile returns -1 when the file has no CRC, 1 when the CRC does not
                // match, and any other value means the file is valid.
                if (validateRes == -1)
                {
                    return new Tuple<bool, string>(true, "RPI file found, missing file CRC.");
                }
                if (validateRes == 1)
                {
                    return new Tuple<bool, string>(false, "Wrong CRC! Corrupted RPI file found!");
                }
                
                return new Tuple<bool, string>(true, "RPI file found.");
            }

            // A null message means this is not an RPI file, so another loader may try it.
            return new Tuple<bool, string>(false, null);
        }

        public void TranslateImage(string filePath, System.IO.FileStream translatedImage)
        {
            // The whole translated image is built in memory and written at the stream's current
            // position.
            byte[] translatedData = Rh850Rv40FHelper.TranslateRpiFile(filePath);
            translatedImage.Write(translatedData, 0, translatedData.Length);
        }

        #endregion

        #region DriverHttpServer

        /// <summary>
        /// Processes a "PUT" request from the DriverHttpServer.
        /// </summary>
        /// <param name="cmd"> The HTTP command. </param>
        public override string Put(string cmd)
        {
            AlgoPhy.FpgaDesign.Logger.Info("DUT{0}: AlgoRh850Rv40F --> Put(string cmd) is called with: '{1}'",
                DutId, cmd);

            string msg = "unknown command";

            // Only algo_read and algo_lfm are acknowledged. Every other command gets "unknown
            // command".
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                msg ="ok";
            }
            return msg;
        }

        public override string CollectDeviceInfo()
        {
            Dictionary<string, string> jsonProperties = new Dictionary<string, string>();

            Dictionary<string, string> deviceInfo = null;

            // If no device name has been read yet, a 1-byte array stands in, so conversion still
            // yields a string rather than failing on null.
            string deviceName = Rh850Rv40FHelper.ConvertByteArrayToString(AlgoRh850Rv40FData.DeviceName ?? new byte[1], "").Trim();

            jsonProperties.Add("DeviceName", deviceName);

            // DeviceInfo is always serialized as null here. The DeviceProperties dictionary
            // carries only DeviceName.
            string jsonDeviceProperties = JsonConvert.SerializeObject(new { DriverAPIFamilyVersion = 2, DeviceProperties = jsonProperties, DeviceInfo = deviceInfo});

            // Device data is reset after reporting, so the next device starts without the previous
            // name, type or protection state.
            AlgoRh850Rv40FData.Reset();

            return jsonDeviceProperties;
        }
        #endregion

    }
}
