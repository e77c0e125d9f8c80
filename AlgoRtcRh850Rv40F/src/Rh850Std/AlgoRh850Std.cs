using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using ViperExceptions;
using System.IO;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using AlgoSerialDesignRtcRh850Rv40F;
using Newtonsoft.Json;
using DataIO.Logger;

namespace AlgoRtcRh850Rv40F.Rh850Std
{
    /// <summary>
    /// Algo for RH850 RV40F devices
    /// </summary>
    [Serializable]
    public class AlgoRh850Std : AlgoRh850Rv40F
    {
        /// <summary>
        /// byte array containing setup information for each code (flash) area
        /// </summary>
        public byte[][] DeviceAreaSetup { get; set;}

        /// <summary>
        /// Setup for device's 1st area (see doc for details)
        /// </summary>
        [Configurable("Area 1 Info - Byte Array", ConfigurationAccess.AllAccess,
            "1. area setup - 7 bytes", ConfigurationPresentation.DoNotConfigureInGui)]
        public byte[] DeviceArea1Setup { get; set; }

        /// <summary>
        /// Setup for device's 2nd area (see doc for details)
        /// </summary>
        [Configurable("Area 2 Info - Byte Array", ConfigurationAccess.AllAccess,
            "2. area setup - 7 bytes", ConfigurationPresentation.DoNotConfigureInGui)]
        public byte[] DeviceArea2Setup { get; set; }

        /// <summary>
        /// Setup for device's 3rd area (see doc for details)
        /// </summary>
        [Configurable("Area 3 Info - Byte Array", ConfigurationAccess.AllAccess,
            "3. area setup - 7 bytes", ConfigurationPresentation.DoNotConfigureInGui)]
        public byte[] DeviceArea3Setup { get; set; }

        /// <summary>
        /// Setup for device's 4th area (see doc for details)
        /// </summary>
        [Configurable("Area 4 Info - Byte Array", ConfigurationAccess.AllAccess,
            "4. area setup - 7 bytes", ConfigurationPresentation.DoNotConfigureInGui)]
        public byte[] DeviceArea4Setup { get; set; }

        /// <summary>
        /// Setup for device's 5th area (see doc for details)
        /// </summary>
        [Configurable("Area 5 Info - Byte Array", ConfigurationAccess.AllAccess,
            "5. area setup - 7 bytes", ConfigurationPresentation.DoNotConfigureInGui)]
        public byte[] DeviceArea5Setup { get; set; }

        /// <summary>
        /// Setup for device's 6th area (see doc for details)
        /// </summary>
        [Configurable("Area 6 Info - Byte Array", ConfigurationAccess.AllAccess,
            "6. area setup - 7 bytes", ConfigurationPresentation.DoNotConfigureInGui)]
        public byte[] DeviceArea6Setup { get; set; }

        /// <summary>
        /// array containing start addresses of all areas
        /// </summary>
        public long[] DeviceAreaStartAddress { get; set; }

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
        public MemoryRegionV4 IcuSlaveArea { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AlgoRh850Std()
        {

            ReleaseStatus = DriverReleaseStatus.Preliminary;

            Name = "RTC RH850 support";
            DriverFeature = "Code flash,data flash,device settings";
            Keywords = "RH850 C1, D1, E1, F1L, F1H, F1K, F1M";

            DeviceId = 0x00005648;
            MemorySize = "4MByte";
            DevicePackage = "LQFP-176";

            AdapterListString = "140138";

            DeviceMenuName = "R7F701462-AFP";
            PartNamesString = "R7F701462-AFP";


            // default setup
            CpuFrequency = 120000000;
            MaxSckFrequency = 5000000;
            OscFrequency = 16000000;
            DeviceType = new byte[] { 0x10, 0x01, 0xff, 0x40, 0x00, 0x28, 0x04, 0x00 };
            DeviceName = new byte[] { 0x52, 0x37, 0x46, 0x37, 0x30, 0x31, 0x34, 0x36, 0x32, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20};

            DeviceArea1Setup = new byte[] { 0, 0, 0, 0x20, 0, 0, 0x8 };
            DeviceArea2Setup = new byte[] { 0, 0, 0, 0x80, 0, 0, 0x7E };
            DeviceArea3Setup = new byte[] { 1, 0, 0, 0, 0, 0, 0 };
            DeviceArea4Setup = new byte[] { 0, 0, 0, 0, 0, 0, 0 };
            DeviceArea5Setup = new byte[] { 2, 0, 0, 0x80, 0, 0, 1 };
            DeviceArea6Setup = new byte[] { 3, 0, 0, 0, 0x40, 0x04, 0 };
            // Algo Type
            AlgoTypeVersion = 1;
            Version = 1;

            // Algo Flavor set to "standard"
            AlgoFlavor = 0;

            IcuSlaveFunctionSelectedByCustomer = false;

            CoreVoltage = 1200;

            IoVoltageLevels = VoltageLevels.Dual;

            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // Allocate the external pins 
            PinResourceFilter = new[] {"EX1", "EX2", "EX9", "EX10", "EX11", "EX12","EX13","EX14","EX17","EX18"};

            // Take this part always...
            AlgoVersioning = new AlgoVersioning("MB_3_V03", "2.1.4.51");
            AlgoPerformance = new AlgoPerformance();

            FootNotes = @"Support for RTC RH850 (1st gen.) micro-controller.

    The algorithm only programs and verifies available data records from the data file.
    Gaps are left in the erased state. Fill up the HEX file accordingly.

    The use of RPI (Renesas Flash Programmer Image) files is recommended because
    they contain all user data and options.

    Select the Configuration and Security settings carefully.
    Some settings prevent any further access to the device!

    For devices with ICU-S option: 
    for ICU-S validation, the ICU-S area must be in the programmed state.
    If there is no data for this area in the file, the programmer will program 0xFFs.

    Warning: read from master may produce inconsistent data if the area contains addresses in erased state. 
    Reading of the flash options is only possible to a very limited extent.
    ";
        }

        /// <summary>
        /// Executed after setup and before operation to prepare all other parts of the algo for operation.
        /// </summary>
        public override void Init()
        {
            // Index k here lines up with DeviceAreaSetup[k] and with the erase loop. Both arrays
            // must stay six long and in the same order.
            DeviceAreaStartAddress = new long[Rh850Rv40FConst.DEVICE_AREA_COUNT];
            DeviceAreaStartAddress[0] = 0;
            DeviceAreaStartAddress[1] = 0x10000;
            DeviceAreaStartAddress[2] = 0;
            DeviceAreaStartAddress[3] = 0x800000;
            DeviceAreaStartAddress[4] = Rh850Rv40FConst.USER_BOOT_START_ADDR;
            DeviceAreaStartAddress[5] = 0xFF200000;

            // create simpler device setup data for communication and region definitons (checker)
            DeviceAreaSetup = new[] { DeviceArea1Setup, DeviceArea2Setup, DeviceArea3Setup, DeviceArea4Setup, DeviceArea5Setup, DeviceArea6Setup };

            // create parameter- and data structures for operations
            Rv40FParms = new Rh850Rv40FParms
            {
                DutId = DutId,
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
                AlgoSerialDesignRh850Rv40F = new AlgoSerialDesignRh850Rv40F(FpgaApi),
                AlgoRef = this
            };

            // interpret Device Type (provided by the config file)
            // verify whether the correct algo of the Rh850Rv40F group has been selected

            // bits 7-4 are identical for all Rh850RV40F
            if ((Rv40FParms.DeviceType[0] & Rh850Rv40FConst.DEVICE_TYPE1_DEVICE_CODE_MSK) != 0x10)
            {
                throw new ViperException(ErrorCodes.SystemError,
                    $"Device Type 0x{Rv40FParms.DeviceType[0]:X2} not supported (it is not an RH850 device)!");
            }

            // verify whether this is an 1st gen (C1,D1,E1, F1x) device
            // 1st generation algo requires Boot Revision bits 7-4 === 0000b
            if ((Rv40FParms.DeviceType[1] & Rh850Rv40FConst.DEVICE_TYPE2_BOOT_REV_MSK) != 0x00)
            {
                throw new ViperException(ErrorCodes.SystemError,
                    $"Boot Revision of 0x{Rv40FParms.DeviceType[1]:X2} belongs to Rh850P1xC algo-branch! Fix the setup!!!");
            }

            // bit 0 (ICU-S Slave) in Device Setup (Device Category) byte
            // Device Category (Device Type [6]) = | x | Flash Security | Flash Options | ICU-S Slave | ICU-M
            if ((Rv40FParms.DeviceType[6] & Rh850Rv40FConst.DEVICE_TYPE7_ICUS_1K_MSK) == Rh850Rv40FConst.DEVICE_TYPE7_ICUS_1K_MSK)
            {
                // resp. 1k block of ICU-S flash memory is used
                Rv40FParms.SupportsIcuSlaveFunction = true;
                Rv40FParms.IcuSlaveAreaSize = 0x0400;
            }

            // bit 1 (ICU-M) in Device Type byte
            if ((Rv40FParms.DeviceType[6] & Rh850Rv40FConst.DEVICE_TYPE7_ICUM_MSK) == Rh850Rv40FConst.DEVICE_TYPE7_ICUM_MSK)
                Rv40FParms.SupportsIcuMasterFunction = true;

            // bit 2 (2k block is available)
            if ((Rv40FParms.DeviceType[6] & Rh850Rv40FConst.DEVICE_TYPE7_ICUS_2K_MSK) == Rh850Rv40FConst.DEVICE_TYPE7_ICUS_2K_MSK)
            {
                Rv40FParms.SupportsIcuSlaveFunction = true;
                Rv40FParms.IcuSlaveAreaSize = 0x0800;
            }

            // bit 3 (ICU Slave option byte) in Device Type byte
            // ICU-S mode: explicit (values carried as parameter of the CMD_PROGRAM_ICU_S_AREA 
            //                                      and CMD_VERIFY_ICU_S_AREA commands)
            if ((Rv40FParms.DeviceType[6] & Rh850Rv40FConst.DEVICE_TYPE7_ICUS_OPT_CMD_MSK) == Rh850Rv40FConst.DEVICE_TYPE7_ICUS_OPT_CMD_MSK)
            {
                Rv40FParms.IcuSlaveOptionByCommand = true;
            }

            // bit 5 --> ICU-S Area Erasable
            if ((Rv40FParms.DeviceType[6] & Rh850Rv40FConst.DEVICE_TYPE7_ICUS_NO_ERASE_CMD_MSK) == Rh850Rv40FConst.DEVICE_TYPE7_ICUS_NO_ERASE_CMD_MSK)
            {
                Rv40FParms.IcuSlaveAreaErasable = false;
            }

            // create adapter id list (FPGA)
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);

            // create part names list
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // RH850RV40F data structure
            AlgoRh850Rv40FData = new AlgoRh850Rv40FData();
            // call init for RH850RV40F common code
            AlgoRh850Rv40FData.Init(this);
            PowerUp = new AlgoRh850Rv40FPowerUpOperation(FpgaApi, Rv40FParms);
            PowerDown = new AlgoRh850Rv40FPowerDownOperation(FpgaApi);
            PreRegionOperations.Add(new AlgoRh850StdInitializeDevice(FpgaApi, Rv40FParms, AlgoRh850Rv40FData));
            PreRegionOperations.Add(new AlgoRh850StdIdCheck(FpgaApi, Rv40FParms, AlgoRh850Rv40FData));

            // PreRegionOperations[0] is the device initialisation operation. Erase re-runs it to
            // reset the device after a config clear, so it must stay first in the list.
            EraseOperation = new AlgoRh850StdErase(FpgaApi, Rv40FParms, AlgoRh850Rv40FData, PowerDown, PowerUp, PreRegionOperations[0]);

            IDictionary<string, string> codeflash = new Dictionary<string, string>
            {
                {"MaxDmaTransferSize", "2097152"},
                {"BlankSpaceOptimizationDisabled", "true"}
            };


            IDictionary<string, string> readonlyarea = new Dictionary<string, string>
            {
                {"IsDataAlgoBound", "true"},
                {"BlankSpaceOptimizationDisabled", "true"}
            };

            // Derived from the low nibble of DeviceType[5] as a power of two. With the default
            // 0x28 the nibble is 8, giving a code flash write unit of 1 << 8 = 256 bytes. All code
            // flash region sizes below are counted in these units.
            Rv40FParms.CodeFlashWriteUnit = (uint)(1 << (Rv40FParms.DeviceType[5] & 0x0f));
            // Derived from bits 6-4 of DeviceType[5]. With the default 0x28 these bits are 2,
            // giving a data flash write unit of 1 << 2 = 4 bytes.
            Rv40FParms.DataFlashWriteUnit = (uint)(1 << ((Rv40FParms.DeviceType[5] >> 0x04) & 0x07));

            // The bytes at offsets 1..4 of an area setup are read big-endian as a size, and the
            // bytes at offsets 5..6 as a count. The region length in write units is size * count /
            // unit. For area 1 defaults: 0x2000 * 8 / 256 = 256 units.
            uint blockSize = Rh850Rv40FHelper.UintFromByteArrayBigEndian(Rv40FParms.DeviceAreaSetup[0], 1);
            uint blockCount = Rh850Rv40FHelper.WordFromByteArrayBigEndian(Rv40FParms.DeviceAreaSetup[0], 5);
            // The product is computed in uint, so a size times count of 4 GB or more would wrap
            // before the division.
            uint pageCount = blockSize * blockCount / Rv40FParms.CodeFlashWriteUnit;
            CodeFlash1 = new AlgoRh850Rv40FFlash("Code Flash 1", DeviceAreaStartAddress[0], pageCount, Rv40FParms.CodeFlashWriteUnit, codeflash,
                FpgaApi, Rv40FParms, AlgoRh850Rv40FData);

            MemoryRegions.Add(CodeFlash1);

            // Area 2 defaults: 0x8000 * 0x7E / 256 = 16128 units, starting at 0x10000 right after
            // area 1's 8 * 0x2000 = 0x10000 bytes.
            blockSize = Rh850Rv40FHelper.UintFromByteArrayBigEndian(Rv40FParms.DeviceAreaSetup[1], 1);
            blockCount = Rh850Rv40FHelper.WordFromByteArrayBigEndian(Rv40FParms.DeviceAreaSetup[1], 5);
            pageCount = blockSize * blockCount / Rv40FParms.CodeFlashWriteUnit;
            CodeFlash2 = new AlgoRh850Rv40FFlash("Code Flash 2", DeviceAreaStartAddress[1], pageCount, Rv40FParms.CodeFlashWriteUnit, codeflash,
                FpgaApi, Rv40FParms, AlgoRh850Rv40FData);
            MemoryRegions.Add(CodeFlash2);


            // DeviceAreaSetup[2] is skipped here. Its kind byte is 1 and its start address is 0,
            // so no region is built from it in this method.
            blockSize = Rh850Rv40FHelper.UintFromByteArrayBigEndian(Rv40FParms.DeviceAreaSetup[3], 1);
            // see if the device has an area 3
            if (blockSize != 0)
            {
                blockCount = Rh850Rv40FHelper.WordFromByteArrayBigEndian(Rv40FParms.DeviceAreaSetup[3], 5);
                pageCount = blockSize * blockCount / Rv40FParms.CodeFlashWriteUnit;
                CodeFlash3 = new AlgoRh850Rv40FFlash("Code Flash 3", DeviceAreaStartAddress[3], pageCount, Rv40FParms.CodeFlashWriteUnit, codeflash,
                    FpgaApi, Rv40FParms, AlgoRh850Rv40FData);
                MemoryRegions.Add(CodeFlash3);
            }

            blockSize = Rh850Rv40FHelper.UintFromByteArrayBigEndian(Rv40FParms.DeviceAreaSetup[4], 1);
            // see if the device has an area 4 (boot flash)
            if (blockSize != 0)
            {
                blockCount = Rh850Rv40FHelper.WordFromByteArrayBigEndian(Rv40FParms.DeviceAreaSetup[4], 5);
                pageCount = blockSize * blockCount / Rv40FParms.CodeFlashWriteUnit;
                CodeFlash4 = new AlgoRh850Rv40FFlash("User Boot Flash", DeviceAreaStartAddress[4], pageCount, Rv40FParms.CodeFlashWriteUnit, codeflash,
                        FpgaApi, Rv40FParms, AlgoRh850Rv40FData); 
                MemoryRegions.Add(CodeFlash4);
            }

            // Area 6 (index 5) is the data flash. Defaults: 0x40 * 0x400 = 0x10000 bytes at
            // 0xFF200000.
            blockSize = Rh850Rv40FHelper.UintFromByteArrayBigEndian(Rv40FParms.DeviceAreaSetup[5], 1);
            blockCount = Rh850Rv40FHelper.WordFromByteArrayBigEndian(Rv40FParms.DeviceAreaSetup[5], 5);

            // in case of ICU-S Slave function, area 5 is reduced significantly (last 1k or 2k blocks)
            if (Rv40FParms.SupportsIcuSlaveFunction)
            {
                // ICU-S region is available, and start addr. can be set according.
                // assumption: it is at the end of the main (area 5) flash memory,
                // i.e. ICU-S is assumed to couple with Data Flash.
                uint dataFlashSize = blockSize * blockCount - Rv40FParms.IcuSlaveAreaSize;

                // calc block count for defined block length

                pageCount = dataFlashSize / Rv40FParms.DataFlashWriteUnit;
                DataFlash1 = new AlgoRh850Rv40FFlash("Data Flash", DeviceAreaStartAddress[5], pageCount, Rv40FParms.DataFlashWriteUnit,
                                                codeflash, FpgaApi, Rv40FParms, AlgoRh850Rv40FData);
                MemoryRegions.Add(DataFlash1);

                // determine ICU-S slave area start address; ICU-S is assumed to couple with DataFlash area
                ulong icuSlaveAreaStartAddress = (ulong)DeviceAreaStartAddress[5] + dataFlashSize;

                Rv40FParms.IcuSlaveAreaStartAddress = (uint)icuSlaveAreaStartAddress;

                // calc block count for ICU-S area block length
                pageCount = Rv40FParms.IcuSlaveAreaSize / Rv40FParms.DataFlashWriteUnit;
                // ICU-S uses the read-only option set, so it is bound to the data algo and
                // blank-space optimisation is off.
                IcuSlaveArea = new AlgoRh850Rv40FFlash("ICU-S Area", (uint)icuSlaveAreaStartAddress, pageCount, Rv40FParms.DataFlashWriteUnit,
                                                readonlyarea, FpgaApi, Rv40FParms, AlgoRh850Rv40FData);
                MemoryRegions.Add(IcuSlaveArea);
            }
            else
            {
                pageCount = blockSize * blockCount / Rv40FParms.DataFlashWriteUnit;
                DataFlash1 = new AlgoRh850Rv40FFlash("Data Flash", DeviceAreaStartAddress[5], pageCount, Rv40FParms.DataFlashWriteUnit, codeflash,
                    FpgaApi, Rv40FParms, AlgoRh850Rv40FData);
                MemoryRegions.Add(DataFlash1);
            }

            // Flash Options is always added last. ConstructOperationQueue relies on this order,
            // treating the last enabled region index as this one.
            FlashOptions = new AlgoRh850StdFlashOptions("Flash Options", Rh850Rv40FConst.CFG_AREA_START_IN_IMAGE, 0x01, Rh850Rv40FConst.CFG_AREA_SIZE, readonlyarea, FpgaApi, Rv40FParms, AlgoRh850Rv40FData);
            MemoryRegions.Add(FlashOptions);
        }

        /// <summary>
        /// This validation method will be called right after the nCAT versioning checker, but not if at least one warning or error coming from
        /// the versioning checker occurred.
        /// Errors detected here will be added to the given error collection.
        /// To set an algo's parameters individually, use this method to provide a user layer.
        /// </summary>
        /// <param name="errors"></param>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // check whether data contains data for area od system features (icu-s)
            // only if data is given, area is evaluated

            if (MemoryRanges.Count > 0)
            {
                // The buffer matches the Flash Options region length of 0x1400. The last data
                // range's stream is positioned at the option-area address, so absolute addresses
                // act as stream offsets.
                var buf = new byte[Rh850Rv40FConst.CFG_AREA_SIZE];

                int lastDataRangeIndex = MemoryRanges.Count - 1;
                var sourceStream = MemoryRanges[lastDataRangeIndex].UserDataStream;
                if (sourceStream != null)
                {
                    using BinaryReader br = new BinaryReader(sourceStream, System.Text.Encoding.UTF8, true);
                    sourceStream.Position = Rh850Rv40FConst.CFG_AREA_START_IN_IMAGE;                 // area address, consistent with area query from device
                    _ = br.Read(buf);

                    // if any value different from 0xff is found, the ICU-S Function has been set.
                    if (buf[Rh850Rv40FConst.ICU_S_OFFSET] != 0xFF)                       // address FF18_DFD8
                        IcuSlaveFunctionSelectedByCustomer = true;
                }
            }

            // A non-short-circuit OR is used so the Flash Options validation always runs and adds
            // its errors even when the first check already returned true.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2)
                    |  ((AlgoRh850StdFlashOptions)FlashOptions).Validate(ref errors);
        }

        /// <summary>
        /// This method constructs a queue of operations for a given set of operations in DriverJobProcess.
        /// </summary>
        /// <param name="type">The execution flow type for which the queue must be constructed.</param>
        /// <param name="enabledRegions">The set of regions which will be enabled for operation.</param>
        /// <returns>a queue of DriverOperation ready to be queued to a DriverJobProcess.</returns>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var queue = new Queue<DriverOperation>();

            int jobProcess = Convert.ToInt32(JobProcessEnum);

            // "all regions" but the Flash Options one
            var enabledRegionsExceptFlashOptions = enabledRegions?.SkipLast(1).ToArray();
            // If enabledRegions is null or empty, flashOptionsRegionNumber is 0. The Contains checks
            // below then guard against queuing region 0 on its own.
            var flashOptionsRegionNumber = enabledRegions?.LastOrDefault() ?? 0;

            // Preregion operations, i.e. HW Init
            foreach (var op in PreRegionOperations)
            {
                if (op.Enabled)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.RunOperationInImplicitRunspace,
                        op));
                }
            }

            if (type == ExecutionFlowType.DriverJob)
            {
                if (jobProcess == Convert.ToInt32(JobProgVerifyProcess.ProgramOnly))
                {
                    // A JobBceProcessEnum value of 1 requests an erase before blank check. The
                    // erase runs in the group runspace, ahead of the per-region checks.
                    if (Convert.ToInt32(JobBceProcessEnum) == (int)JobBceProcessErase.EraseOnly)
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.RunOperationInGroupRunspace, EraseOperation));
                    }
                    if (enabledRegionsExceptFlashOptions?.Length > 0)    // set the RunBlankCheck operating mode
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.RunBlankCheckImplicitRunspace, null, enabledRegionsExceptFlashOptions));
                        queue.Enqueue(new DriverOperation(DriverOperationType.RunJobProcessImplicitRunspace, null, enabledRegionsExceptFlashOptions));
                    }
                    if (enabledRegions != null && enabledRegions.Contains(flashOptionsRegionNumber))
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.RunBlankCheckImplicitRunspace, null,
                            new[] {flashOptionsRegionNumber}));
                        queue.Enqueue(new DriverOperation(DriverOperationType.RunJobProcessImplicitRunspace, null,
                            new[] {flashOptionsRegionNumber}));
                    }
                }

                if (jobProcess == Convert.ToInt32(JobProgVerifyProcess.VerifyOnly))
                {
                    if (enabledRegionsExceptFlashOptions?.Length > 0)    // set the RunJobProcessImplicitRunspace operating mode
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.RunJobProcessImplicitRunspace, null, enabledRegionsExceptFlashOptions));
                    }

                    if (enabledRegions != null && enabledRegions.Contains(flashOptionsRegionNumber))
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.RunJobProcessImplicitRunspace, null,
                            new[] {flashOptionsRegionNumber}));
                    }
                }
            }

            if (type == ExecutionFlowType.DriverTest)
            {
                // A driver test needs at least one region. An empty or null selection is a setup
                // error and throws instead of returning an empty queue.
                if (enabledRegions != null && enabledRegions.Length > 0)
                    queue.Enqueue(new DriverOperation(DriverOperationType.RunDriverTest, null, enabledRegions));
                else
                    throw new ViperException(ErrorCodes.SystemError,
                        "ConstructOperationQueue has been called without a region enabled.");
            }

            return queue;
        }
    }
}
