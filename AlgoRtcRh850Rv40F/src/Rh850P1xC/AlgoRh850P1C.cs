/*
 * Defines the driver for one RH850 P1x-C part. It describes the device, builds its flash memory
 * regions and orders the device operations for a job. The constructor only assigns metadata, clock
 * values, the device type bytes and the eight area setup arrays. Init turns those values into one
 * shared Rh850Rv40FParms object, rejects an unsuitable device type, and creates the
 * pre-operations, the erase operation and two copies of each flash region: one for the plain
 * memory map and one for the consolidated HEX (CH) map. ConstructOperationQueue uses
 * PreRegionOperations and EraseOperation, which Init fills, so Init has to run first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;
using ViperExceptions;

using AlgoBase;
using AlgoPhy;
using AlgoFoundation;

namespace AlgoRtcRh850Rv40F.Rh850P1xC
{
    /// <summary>
    /// Serializable subclass of AlgoRh850Rv40F. It adds the per-area setup tables, the region
    /// properties for both memory maps, and the P1x-C specific operation order.
    /// </summary>
    [Serializable]
    public class AlgoRh850P1C : AlgoRh850Rv40F
    {
        #region Public Properties  
        /// <summary>
        /// Jagged array that Init builds from DeviceArea1Setup to DeviceArea8Setup in that order,
        /// so index i holds area i+1. It stores references to those arrays, not copies. Init passes
        /// it to Rv40FParms and reads block sizes and counts from it.
        /// </summary>
        public byte[][] DeviceAreaSetup { get; set; }

        /// <summary>
        /// Seven-byte setup for one area. Init reads a big-endian uint at offset 1 as the block
        /// size and a big-endian word at offset 5 as the block count. The same layout applies to
        /// every area that Init turns into a region.
        /// </summary>
        [Configurable(
          "Area 1 Info - Byte Array",
          ConfigurationAccess.ReadOnly,
          "1. area setup - 7 bytes",
          ConfigurationPresentation.FixedByte)]
        public byte[] DeviceArea1Setup { get; set; }

        [Configurable(
          "Area 2 Info - Byte Array",
          ConfigurationAccess.ReadOnly,
          "2. area setup - 7 bytes",
          ConfigurationPresentation.FixedByte)]
        public byte[] DeviceArea2Setup { get; set; }

        [Configurable(
          "Area 3 Info - Byte Array",
          ConfigurationAccess.ReadOnly,
          "3. area setup - 7 bytes",
          ConfigurationPresentation.FixedByte)]
        public byte[] DeviceArea3Setup { get; set; }

        [Configurable(
          "Area 4 Info - Byte Array",
          ConfigurationAccess.ReadOnly,
          "4. area setup - 7 bytes",
          ConfigurationPresentation.FixedByte)]
        public byte[] DeviceArea4Setup { get; set; }

        [Configurable(
          "Area 5 Info - Byte Array",
          ConfigurationAccess.ReadOnly,
          "5. area setup - 7 bytes",
          ConfigurationPresentation.FixedByte)]
        public byte[] DeviceArea5Setup { get; set; }

        [Configurable(
          "Area 6 Info - Byte Array",
          ConfigurationAccess.ReadOnly,
          "6. area setup - 7 bytes",
          ConfigurationPresentation.FixedByte)]
        public byte[] DeviceArea6Setup { get; set; }

        [Configurable(
          "Area 7 Info - Byte Array",
          ConfigurationAccess.ReadOnly,
          "7. area setup - 7 bytes",
          ConfigurationPresentation.FixedByte)]
        public byte[] DeviceArea7Setup { get; set; }

        [Configurable(
          "Area 8 Info - Byte Array",
          ConfigurationAccess.ReadOnly,
          "8. area setup - 7 bytes",
          ConfigurationPresentation.FixedByte)]
        public byte[] DeviceArea8Setup { get; set; }

        /// <summary>
        /// Start address for each area, built in Init with the same index order as DeviceAreaSetup.
        /// It is handed to Rv40FParms and used as the base address of every code and data flash
        /// region.
        /// </summary>
        public long[] DeviceAreaStartAddress { get; set; }

        #endregion

        #region Memory Region Definitions
        /// <summary>
        /// Regions for the plain memory map. CodeFlash3, CodeFlash4 and DataFlash2 stay null when
        /// the matching area has a zero block size, so code that reads them must allow for null.
        /// </summary>
        [MemoryRegion("RH850RV40F")]
        public MemoryRegionV4 CodeFlash1 { get; set; }

        [MemoryRegion("RH850RV40F")]
        public MemoryRegionV4 CodeFlash2 { get; set; }

        [MemoryRegion("RH850RV40F")]
        public MemoryRegionV4 CodeFlash3 { get; set; }

        [MemoryRegion("RH850RV40F")]
        public MemoryRegionV4 FlashOptions { get; set; }

        [MemoryRegion("RH850RV40F")]
        public MemoryRegionV4 CodeFlash4 { get; set; }

        [MemoryRegion("RH850RV40F")]
        public MemoryRegionV4 DataFlash1 { get; set; }

        [MemoryRegion("RH850RV40F")]
        public MemoryRegionV4 DataFlash2 { get; set; }
        #endregion

        #region Memory Region Definitions for CH
        /// <summary>
        /// Regions for the consolidated HEX map. The flash regions get the same names, addresses
        /// and page counts as the plain-map ones but are separate instances. The flash options
        /// region uses CH-specific start and size constants.
        /// </summary>
        [MemoryRegion("RH850RV40F CH")]
        public MemoryRegionV4 CodeFlash1InCh { get; set; }

        [MemoryRegion("RH850RV40F CH")]
        public MemoryRegionV4 CodeFlash2InCh { get; set; }

        [MemoryRegion("RH850RV40F CH")]
        public MemoryRegionV4 CodeFlash3InCh { get; set; }

        [MemoryRegion("RH850RV40F CH")]
        public MemoryRegionV4 FlashOptionsInCh { get; set; }

        [MemoryRegion("RH850RV40F CH")]
        public MemoryRegionV4 CodeFlash4InCh { get; set; }

        [MemoryRegion("RH850RV40F CH")]
        public MemoryRegionV4 DataFlash1InCh { get; set; }

        [MemoryRegion("RH850RV40F CH")]
        public MemoryRegionV4 DataFlash2InCh { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Assigns static metadata and defaults only and does not touch the hardware. Init reads
        /// DeviceType, the area setups and the frequencies each time it runs, so changes to these
        /// values take effect at the next Init.
        /// </summary>
        public AlgoRh850P1C()
            : base()
        {

            #region Public Properties Definition
            // Driver-Metadata
            ReleaseStatus = DriverReleaseStatus.Released;
            this.Name = "RTC RH850 support";
            DriverFeature = "Code flash,data flash,device settings";
            this.Keywords = "RH850 P1L-C, P1M-C, P1H-C";
            DeviceId = 18019;
            MemorySize = "2MByte";
            DevicePackage = "LQFP-144";
            this.AdapterListString = "140114";
            this.DeviceMenuName = "R7F701374A-AFP";
            this.PartNamesString = "R7F701374A-AFP";

            // Device Details
            CpuFrequency = 160000000;
            MaxSckFrequency = 5000000;
            OscFrequency = 16000000;
            // Init tests byte 0 and byte 1 against device-code and boot-revision masks and throws
            // if either does not match. It reads byte 5 for the flash write-unit exponents and
            // byte 6 for the ICU capability bits.
            DeviceType = new byte[]{0x11, 0x20, 0xFD, 0x40, 0x00, 0x48, 0x02, 0x00};
            DeviceName = new byte[]{0x52, 0x37, 0x46, 0x37, 0x30, 0x31, 0x33, 0x37, 0x34, 0x41, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20};    // 16 bytes ascii    

            // The order of these arrays is significant: Init packs them into DeviceAreaSetup by
            // position and pairs each one with the DeviceAreaStartAddress entry at the same index.
            DeviceArea1Setup = new byte[]{0x00, 0x00, 0x00, 0x20, 0x00, 0x00, 0x08};
            DeviceArea2Setup = new byte[]{0x00, 0x00, 0x00, 0x80, 0x00, 0x00, 0x3E};
            DeviceArea3Setup = new byte[]{0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
            DeviceArea4Setup = new byte[]{0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
            DeviceArea5Setup = new byte[]{0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
            DeviceArea6Setup = new byte[]{0x03, 0x00, 0x00, 0x00, 0x40, 0x04, 0x00};
            DeviceArea7Setup = new byte[]{0x01, 0x00, 0x0F, 0x00, 0x00, 0x00, 0x01};
            DeviceArea8Setup = new byte[]{0x03, 0x00, 0x00, 0x00, 0x40, 0x02, 0x00};

            // Algorithm-Metadata
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;

            // Starts false. Validate can only set it to true, from the flash-options bytes of the
            // user data stream.
            this.IcuSlaveFunctionSelectedByCustomer = false;

            this.CoreVoltage = 1200;
            IoVoltageLevels = VoltageLevels.AlgoDefaults;            
            
            // Derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it has to stay
            // after all four are assigned.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            PinResourceFilter = new string[] { 
                                "EX1", "EX2",                                  
                                "EX9", "EX10", "EX11&SKIP", "EX12&SKIP",
                                "EX13", "EX14", "EX17", "EX18"
            };
            #endregion

            #region Driver Elements Definitions
            AlgoVersioning = new AlgoVersioning("MB_3_V03", "2.1.4.51");
            AlgoPerformance = new AlgoPerformance();
            FootNotes = "Support for RTC RH850 (1st gen.) micro-controller.\r\n\r\n" +
                        "    The algorithm only programs and verifies available data records from the data file.\r\n" +
                        "    Gaps are left in the erased state. Fill up the HEX file accordingly.\r\n\r\n" +
                        "    The use of RPI (Renesas Flash Programmer Image) files is recommended because\r\n" +
                        "    they contain all user data and options.\r\n" +
                        "    Consolidated HEX (CH) files are also supported - load the files in the CH section of the Memory map.\r\n" +
                        "    Please make sure that you only use one memory map for the file input, but not both.\r\n\r\n" +
                        "    Select the Configuration and Security settings carefully.\r\n" +
                        "    Some settings prevent any further access to the device!\r\n\r\n" +
                        "    Warning: read from master may produce inconsistent data if the area contains addresses in erased state. \r\n" +
                        "    Reading of the flash options is only possible to a very limited extent.\r\n    ";
            #endregion
        }
        #endregion

        #region Public Methods
        public override void Init()
        {
            // Allocated again on every Init, so addresses from an earlier call do not carry over.
            DeviceAreaStartAddress = new long[Rh850P1CConst.DEVICE_AREA_COUNT];

            // only for BCE
            DeviceAreaStartAddress[0] = 0x00000000;
            DeviceAreaStartAddress[1] = 0x00010000;
            DeviceAreaStartAddress[2] = 0x00000000;
            DeviceAreaStartAddress[3] = 0x00800000;
            // The fifth entry, the user boot area, takes its address from a shared Rv40F constant
            // instead of a literal.
            DeviceAreaStartAddress[4] = Rh850Rv40FConst.USER_BOOT_START_ADDR;
            DeviceAreaStartAddress[5] = 0xFF200000;
            DeviceAreaStartAddress[6] = 0x00000000;
            DeviceAreaStartAddress[7] = 0xFF300000;

            // Built before Rv40FParms because the parameter object stores this array and the
            // start-address array as given.
            DeviceAreaSetup = new byte[8][]{ DeviceArea1Setup, DeviceArea2Setup, DeviceArea3Setup, DeviceArea4Setup,
                                        DeviceArea5Setup, DeviceArea6Setup, DeviceArea7Setup, DeviceArea8Setup };

            // A new parameter object on every Init, shared by the power, pre-region, erase and
            // region objects created below. The ICU flags and the write units are set on it after
            // construction but before any consumer is created, so every consumer receives the same
            // object that carries them.
            this.Rv40FParms =
                new Rh850Rv40FParms
                {
                    DutId = this.DutId,
                    JobProcess = Convert.ToInt32(JobProcessEnum),
                    IsDebug = false,
                    CoreVoltage = CoreVoltage,
                    MaxSckFrequency = MaxSckFrequency,
                    OscFrequency = OscFrequency,
                    CpuFrequency = CpuFrequency,
                    VerifyModeSelection = VerifyModeSelection,                    
                    DeviceType = DeviceType,
                    DeviceName = DeviceName,
                    DeviceAreaSetup = DeviceAreaSetup,
                    DeviceAreaStartAddress = DeviceAreaStartAddress,
                    HighestAddressForErasing = HighestAddressForErasing,
                    AlgoSerialDesignRh850Rv40F = new AlgoSerialDesignRtcRh850Rv40F.AlgoSerialDesignRh850Rv40F(FpgaApi),
                    AlgoRef = this
                };

            #region Device Type Check
            // Byte 0, masked, must equal 0x10 and byte 1, masked, must equal 0x20. Otherwise a
            // ViperException with ConstraintViolation stops Init before any regions or operations
            // are created.
            if ((this.Rv40FParms.DeviceType[0] & Rh850Rv40FConst.DEVICE_TYPE1_DEVICE_CODE_MSK) != 0x10)
            {
                throw new ViperException(ErrorCodes.ConstraintViolation, $"Device Type 0x{this.Rv40FParms.DeviceType[0]:X2} not supported (it is not an RH850 device)!");
            }
            if ((this.Rv40FParms.DeviceType[1] & Rh850Rv40FConst.DEVICE_TYPE2_BOOT_REV_MSK) != 0x20)
            {
                throw new ViperException(ErrorCodes.ConstraintViolation, $"Boot Revision of 0x{this.Rv40FParms.DeviceType[1]:X2} belongs not to Rh850P1xC algo-branch! Fix the setup!!!");
            }
            // Each ICU test changes Rv40FParms only when all bits of its mask are set. If both the
            // 1K and the 2K slave bits are present, the 2K test runs later, so IcuSlaveAreaSize
            // ends at 2048.
            if ((this.Rv40FParms.DeviceType[6] & Rh850Rv40FConst.DEVICE_TYPE7_ICUS_1K_MSK) == Rh850Rv40FConst.DEVICE_TYPE7_ICUS_1K_MSK)
            {
                this.Rv40FParms.SupportsIcuSlaveFunction = true;
                this.Rv40FParms.IcuSlaveAreaSize = 1024;
            }
            if ((this.Rv40FParms.DeviceType[6] & Rh850Rv40FConst.DEVICE_TYPE7_ICUM_MSK) == Rh850Rv40FConst.DEVICE_TYPE7_ICUM_MSK)
            {
                this.Rv40FParms.SupportsIcuMasterFunction = true;
            }
            if ((this.Rv40FParms.DeviceType[6] & Rh850Rv40FConst.DEVICE_TYPE7_ICUS_2K_MSK) == Rh850Rv40FConst.DEVICE_TYPE7_ICUS_2K_MSK)
            {
                this.Rv40FParms.SupportsIcuSlaveFunction = true;
                this.Rv40FParms.IcuSlaveAreaSize = 2048;
            }
            if ((this.Rv40FParms.DeviceType[6] & Rh850Rv40FConst.DEVICE_TYPE7_ICUS_OPT_CMD_MSK) == Rh850Rv40FConst.DEVICE_TYPE7_ICUS_OPT_CMD_MSK)
            {
                this.Rv40FParms.IcuSlaveOptionByCommand = true;
            }
            // This test can only clear IcuSlaveAreaErasable. When the bits are absent, the value
            // already held by Rv40FParms is kept.
            if ((this.Rv40FParms.DeviceType[6] & Rh850Rv40FConst.DEVICE_TYPE7_ICUS_NO_ERASE_CMD_MSK) == Rh850Rv40FConst.DEVICE_TYPE7_ICUS_NO_ERASE_CMD_MSK)
            {
                this.Rv40FParms.IcuSlaveAreaErasable = false;
            }
            #endregion

            // Built from the strings assigned in the constructor, so those strings have to be set
            // before Init.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Created after the device type checks, so a rejected device never gets a data object.
            // Init(this) gives it access back to this algorithm.
            this.AlgoRh850Rv40FData = new AlgoRh850Rv40FData();
            this.AlgoRh850Rv40FData.Init(this);

            #region Generic Operation Definitions
            // PowerUp receives the parameter object; PowerDown is given only the FPGA interface.
            PowerUp = new AlgoRh850Rv40FPowerUpOperation(FpgaApi, this.Rv40FParms);
            PowerDown = new AlgoRh850Rv40FPowerDownOperation(FpgaApi);
            #endregion

            #region Pre-Operation Definitions
            // Order matters: the initialize operation comes first and the ID check second. The
            // queue runs enabled pre-operations in this list order, and the erase operation below
            // receives PreRegionOperations[0], which is the initialize operation.
            this.PreRegionOperations.Add(new AlgoRh850P1CInitializeDevice(FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData));
            this.PreRegionOperations.Add(new AlgoRh850P1CIdCheck(FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData));
            //bce begin
            this.EraseOperation = new AlgoRh850P1CErase(FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData, this.PowerDown, this.PowerUp, this.PreRegionOperations[0]);
            #endregion

            #region Regions Definitions
            // Passed as the same dictionary instance to every code and data flash region in both
            // maps.
            IDictionary<string, string> customProperties = new Dictionary<string, string>()
            {
              { "MaxDmaTransferSize", "2097152"},
              { "BlankSpaceOptimizationDisabled", "true"}
            };

            // Used only by the two flash options regions; it marks them as data-bound instead of
            // giving a DMA limit.
            IDictionary<string, string> dataProperties = new Dictionary<string, string>()
            {
              { "IsDataAlgoBound", "true"},
              { "BlankSpaceOptimizationDisabled", "true"}
            };

            // The shift amount comes from the low four bits of byte 5, so the code write unit can
            // range from 1 (shift 0) to 32768 (shift 15) bytes.
            this.Rv40FParms.CodeFlashWriteUnit = (uint)1 << (this.Rv40FParms.DeviceType[5] & 0x0F);      // 256 bytes, 256=1<<8
            // Bits 4 to 6 of the same byte give the data flash exponent, so that unit ranges from
            // 1 to 128 bytes.
            this.Rv40FParms.DataFlashWriteUnit = (uint)1 << ((this.Rv40FParms.DeviceType[5] >> 4) & 0x07); // 16 bytes, 16=1<<4
            // Reused for each area in turn; every block below reads its own area before computing
            // pages.
            uint blockSize;
            uint blockCount;

            //Code Flash 1
            blockSize=Rh850Rv40FHelper.UintFromByteArrayBigEndian(this.Rv40FParms.DeviceAreaSetup[0], 1);
            // The block count is read as a word, not a uint, so it comes from two bytes starting
            // at offset 5.
            blockCount=Rh850Rv40FHelper.WordFromByteArrayBigEndian(this.Rv40FParms.DeviceAreaSetup[0], 5);
            // Page count is the area size divided by the write unit. Area 1 setup holds blockSize
            // 0x00002000 at offset 1 and blockCount 0x0008 at offset 5, so 0x2000*8/256 = 256
            // pages; a product over uint range wraps silently.
            uint pageCountCodeFlash = (blockSize * blockCount) / this.Rv40FParms.CodeFlashWriteUnit;
            // The plain-map and CH regions are built from identical arguments but are separate
            // objects, and both are added to MemoryRegions.
            this.CodeFlash1 = new AlgoRh850Rv40FFlash("Code Flash 1", DeviceAreaStartAddress[0], pageCountCodeFlash, this.Rv40FParms.CodeFlashWriteUnit, customProperties, FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData);
            this.MemoryRegions.Add(CodeFlash1);

            this.CodeFlash1InCh = new AlgoRh850Rv40FFlash("Code Flash 1", DeviceAreaStartAddress[0], pageCountCodeFlash, this.Rv40FParms.CodeFlashWriteUnit, customProperties, FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData);
            this.MemoryRegions.Add(CodeFlash1InCh);

            //Code Flash 2
            blockSize = Rh850Rv40FHelper.UintFromByteArrayBigEndian(this.Rv40FParms.DeviceAreaSetup[1], 1);
            // Code Flash 2 uses area index 1. Unlike the optional areas it has no zero check, so a
            // zero block size produces a region with zero pages.
            blockCount = Rh850Rv40FHelper.WordFromByteArrayBigEndian(this.Rv40FParms.DeviceAreaSetup[1], 5);
            pageCountCodeFlash = (blockSize * blockCount) / this.Rv40FParms.CodeFlashWriteUnit;

            this.CodeFlash2 = new AlgoRh850Rv40FFlash("Code Flash 2", DeviceAreaStartAddress[1], pageCountCodeFlash, this.Rv40FParms.CodeFlashWriteUnit, customProperties, FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData);
            this.MemoryRegions.Add(CodeFlash2);

            this.CodeFlash2InCh = new AlgoRh850Rv40FFlash("Code Flash 2", DeviceAreaStartAddress[1], pageCountCodeFlash, this.Rv40FParms.CodeFlashWriteUnit, customProperties, FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData);
            this.MemoryRegions.Add(CodeFlash2InCh);

            // Code Flash 3
            blockSize = Rh850Rv40FHelper.UintFromByteArrayBigEndian(this.Rv40FParms.DeviceAreaSetup[3], 1);
            // Area 4 (index 3) has a zero block size in the default setup, so Code Flash 3 is not
            // created and both its properties stay null.
            if (blockSize != 0)
            {
              // Runs only for a nonzero block size; the page count again uses the code flash write
              // unit.
              blockCount = Rh850Rv40FHelper.WordFromByteArrayBigEndian(this.Rv40FParms.DeviceAreaSetup[3], 5);
              pageCountCodeFlash = (blockSize * blockCount) / this.Rv40FParms.CodeFlashWriteUnit;

              this.CodeFlash3 = new AlgoRh850Rv40FFlash("Code Flash 3", DeviceAreaStartAddress[3], pageCountCodeFlash, this.Rv40FParms.CodeFlashWriteUnit, customProperties, FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData);
              this.MemoryRegions.Add(CodeFlash3);

              this.CodeFlash3InCh = new AlgoRh850Rv40FFlash("Code Flash 3", DeviceAreaStartAddress[3], pageCountCodeFlash, this.Rv40FParms.CodeFlashWriteUnit, customProperties, FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData);
              this.MemoryRegions.Add(CodeFlash3InCh);
            }

            // User Boot Flash
            blockSize = Rh850Rv40FHelper.UintFromByteArrayBigEndian(this.Rv40FParms.DeviceAreaSetup[4], 1);
            // The user boot area (index 4) is optional like Code Flash 3 and is stored in the
            // CodeFlash4 properties.
            if (blockSize != 0)
            {
              blockCount = Rh850Rv40FHelper.WordFromByteArrayBigEndian(this.Rv40FParms.DeviceAreaSetup[4], 5);
              pageCountCodeFlash = (blockSize * blockCount) / this.Rv40FParms.CodeFlashWriteUnit;

              this.CodeFlash4 = new AlgoRh850Rv40FFlash("User Boot Flash", DeviceAreaStartAddress[4], pageCountCodeFlash, this.Rv40FParms.CodeFlashWriteUnit, customProperties, FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData);
              this.MemoryRegions.Add(CodeFlash4);

              this.CodeFlash4InCh = new AlgoRh850Rv40FFlash("User Boot Flash", DeviceAreaStartAddress[4], pageCountCodeFlash, this.Rv40FParms.CodeFlashWriteUnit, customProperties, FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData);
              this.MemoryRegions.Add(CodeFlash4InCh);
            }

            //Data Flash 
            blockSize = Rh850Rv40FHelper.UintFromByteArrayBigEndian(this.Rv40FParms.DeviceAreaSetup[5], 1);
            // The data flash area (index 5) is always created and is divided by the data flash
            // write unit instead of the code one. For example, a 0x4000-byte area with a 16-byte
            // unit gives 1024 pages.
            blockCount = Rh850Rv40FHelper.WordFromByteArrayBigEndian(this.Rv40FParms.DeviceAreaSetup[5], 5);
            uint pageCountDataFlash = (blockSize * blockCount) / this.Rv40FParms.DataFlashWriteUnit;
            this.DataFlash1 = new AlgoRh850Rv40FFlash("Data Flash", DeviceAreaStartAddress[5], pageCountDataFlash, this.Rv40FParms.DataFlashWriteUnit, customProperties, FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData);
            this.MemoryRegions.Add(DataFlash1);

            this.DataFlash1InCh = new AlgoRh850Rv40FFlash("Data Flash", DeviceAreaStartAddress[5], pageCountDataFlash, this.Rv40FParms.DataFlashWriteUnit, customProperties, FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData);
            this.MemoryRegions.Add(DataFlash1InCh);

            // ICU-M Data Flash
            blockSize = Rh850Rv40FHelper.UintFromByteArrayBigEndian(this.Rv40FParms.DeviceAreaSetup[7], 1);
            // The ICU-M data flash uses area index 7. Areas at index 2 and 6 never become regions
            // here and reach the operations only through DeviceAreaSetup in Rv40FParms.
            if (blockSize != 0)
            {
              blockCount = Rh850Rv40FHelper.WordFromByteArrayBigEndian(this.Rv40FParms.DeviceAreaSetup[7], 5);
              pageCountDataFlash = (blockSize * blockCount) / this.Rv40FParms.DataFlashWriteUnit;
              this.DataFlash2 = new AlgoRh850Rv40FFlash("ICUM Data Flash", DeviceAreaStartAddress[7], pageCountDataFlash, this.Rv40FParms.DataFlashWriteUnit, customProperties, FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData);
              this.MemoryRegions.Add(DataFlash2);

              this.DataFlash2InCh = new AlgoRh850Rv40FFlash("ICUM Data Flash", DeviceAreaStartAddress[7], pageCountDataFlash, this.Rv40FParms.DataFlashWriteUnit, customProperties, FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData);
              this.MemoryRegions.Add(DataFlash2InCh);
            }

            // The flash options form one page of CFG_AREA_SIZE bytes at the image start address.
            // Added after all flash regions, the two options regions are the last entries in
            // MemoryRegions.
            FlashOptions = new AlgoRh850P1CFlashOptions("Flash Options", Rh850Rv40FConst.CFG_AREA_START_IN_IMAGE, 1, Rh850Rv40FConst.CFG_AREA_SIZE, dataProperties, FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData);
            this.MemoryRegions.Add(FlashOptions);

            // The CH variant uses its own class and the P1C-specific start and size constants,
            // because the options sit at a different place in a consolidated HEX file.
            FlashOptionsInCh = new AlgoRh850P1CFlashOptionsCh("Flash Options", Rh850P1CConst.CFG_AREA_START_IN_CH, 1, Rh850P1CConst.CFG_AREA_SIZE_IN_CH, dataProperties, FpgaApi, this.Rv40FParms, this.AlgoRh850Rv40FData);
            this.MemoryRegions.Add(FlashOptionsInCh);
            #endregion
        }

        /// <summary>
        /// Validates the driver.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Only the last memory range is inspected. With no ranges, the method goes straight to
            // operation validation.
            if (MemoryRanges.Count > 0)
            {

                int lastIndex = MemoryRanges.Count - 1;
                // Read from HEX file
                var userstream = MemoryRanges[lastIndex].UserDataStream;
                if (userstream != null)
                {
                    // The reader is opened with leaveOpen true, so disposing it leaves the user
                    // data stream open for the later job.
                    using (var stream = new BinaryReader(userstream, Encoding.UTF8, true))
                    {
                        // The stream is inspected only when its length equals the flash-options
                        // area size; any other length leaves IcuSlaveFunctionSelectedByCustomer
                        // unchanged.
                        if (userstream.Length == Rh850Rv40FConst.CFG_AREA_SIZE)
                        {
                            // Rewinds before reading so the whole area is read even if the stream
                            // was read earlier.
                            userstream.Position = 0;
                            byte[] EntireData = new byte[Rh850Rv40FConst.CFG_AREA_SIZE];
                            stream.Read(EntireData);
                            // A byte other than 0xFF at the ICU-S selection offset means the
                            // option was set, since 0xFF is taken as the unprogrammed value.
                            if (EntireData[Rh850Rv40FConst.ICU_S_OFFSET] != 0xFF)
                            {
                                this.IcuSlaveFunctionSelectedByCustomer = true;
                            }
                        }
                    }
                }
            }

            // The result depends only on ValidateOperations over the four operation lists; the
            // stream check above never adds errors.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        /// Constructs the sequence of operations defined in this algo.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // Create global driver operation queue
            Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();
            // The same job process value goes into Rv40FParms.JobProcess during Init, so the
            // region operations and this queue see the same mode.
            int jobProcess = Convert.ToInt32(JobProcessEnum);
            // The last enabled region is treated as the flash options and the others as code and
            // data flash. For example, {0, 2, 9} gives {0, 2} and 9. With a single enabled region,
            // only the flash options steps are queued.
            int[] enabledRegionsExceptFlashOptions = enabledRegions.SkipLast(1).ToArray();
            int flashOptionsRegionNumber = enabledRegions.Last();

            // Add all predefined pre-operations
            foreach (IRun preOperation in PreRegionOperations)
            {
                // Disabled pre-operations are skipped; the enabled ones run in list order, before
                // any region step, for both job and test flows.
                if (preOperation.Enabled)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunOperationInImplicitRunspace, preOperation, null));
                }
            }

            if (type == ExecutionFlowType.DriverJob)
            {
                #region program & verify
                // For program jobs the order is: optional erase, blank check then program for code
                // and data flash, then blank check then program for the flash options. The options
                // are therefore written after the memory they configure.
                if (jobProcess == (int)JobProgVerifyProcess.ProgramOnly)
                {
                    // Erase is queued only when the blank-check-erase setting is EraseOnly, and always
                    // before any blank check or write.
                    if (Convert.ToInt32(JobBceProcessEnum) == (int)JobBceProcessErase.EraseOnly)
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunOperationInGroupRunspace, EraseOperation, null));
                    }
                    // Skips the code and data steps when the last enabled region is the only one.
                    if (enabledRegionsExceptFlashOptions != null && enabledRegionsExceptFlashOptions.Length != 0)
                    {
                        // code, data flash
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunBlankCheckImplicitRunspace, null, enabledRegionsExceptFlashOptions));
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunJobProcessImplicitRunspace, null, enabledRegionsExceptFlashOptions));
                    }
                    if (enabledRegions != null && enabledRegions.Contains(flashOptionsRegionNumber))
                    {
                        // flash options
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunBlankCheckImplicitRunspace, null, new int[] { flashOptionsRegionNumber }));
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunJobProcessImplicitRunspace, null, new int[] { flashOptionsRegionNumber }));
                    }
                }
                #endregion

                #region verify                                
                // Verify jobs queue neither erase nor blank check; they run only the job process
                // step, first for code and data flash and then for the options.
                if (jobProcess == (int)JobProgVerifyProcess.VerifyOnly)
                {
                    // code, data flash
                    if (enabledRegionsExceptFlashOptions != null && enabledRegionsExceptFlashOptions.Length != 0)
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunJobProcessImplicitRunspace, null, enabledRegionsExceptFlashOptions));
                    }
                    // flash options
                    if (enabledRegions != null && enabledRegions.Contains(flashOptionsRegionNumber))
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunJobProcessImplicitRunspace, null, new int[] { flashOptionsRegionNumber }));
                    }
                }
                #endregion
            }
            // A driver test runs one RunDriverTest over every enabled region, flash options
            // included, and throws ViperException when the array is empty.
            if (type == ExecutionFlowType.DriverTest)
            {
                //summing
                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.RunDriverTest, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.ConstraintViolation, "ConstructOperationQueue has been called without a region enabled.");
                }
            }
            // For an execution flow type other than DriverJob or DriverTest, the queue holds only
            // the enabled pre-operations.
            return operationQueue;
        }
        #endregion
    }
}   // AlgoRtcRh850Rv40F
