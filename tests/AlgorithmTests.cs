/*
 * Unit tests drive the RH850 RV40F algorithms directly rather than through the example host. They
 * cover the region list Init builds, the boot-revision check, flash-option validation, the
 * operation queue for a job, Validate's handling of a range stream, ICU-S verify, and transfers
 * without DMA. Tests that need a device go through PoweredStd, which calls Init before Insert
 * because Insert's arguments are read from Rv40FParms. Describe turns the whole region list into
 * one string, so a single Assert.Equal checks every region's name, offset and slice geometry, and
 * their order.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AlgoFoundation;
using AlgoRtcRh850Rv40F;
using AlgoRtcRh850Rv40F.Rh850P1xC;
using AlgoRtcRh850Rv40F.Rh850Std;
using AlgoSerialDesignRtcRh850Rv40F;
using DataIO.Viper.DriverBase.AlgorithmFP;
using DataIO.Viper.DriverInterface.Driver;
using DeviceStandIn;
using Example;
using ViperExceptions;
using Xunit;

namespace Tests
{
    public class AlgorithmTests
    {
        /// <summary>An initialised AlgoRh850Std on a powered stand-in device, as the example host sets them up.</summary>
        private static (AlgoRh850Std, Rh850Device) PoweredStd()
        {
            var device = new Rh850Device();
            var algo = new AlgoRh850Std { FpgaApi = device };
            algo.Init();
            // The device is inserted with the algorithm's own type, name, area setup and area
            // start address, so it matches the configuration Init produced; PowerUp runs only
            // after that.
            device.Insert(algo.Rv40FParms.DeviceType, algo.Rv40FParms.DeviceName, algo.Rv40FParms.DeviceAreaSetup, algo.Rv40FParms.DeviceAreaStartAddress);
            algo.PowerUp.Run();
            return (algo, device);
        }

        /// <summary>
        /// Each region becomes "Name 0xOffset CountxSize", and regions are joined with " | " in
        /// list order. For example, offset 0 with 256 slices of 256 bytes gives "Code Flash 1 0x0
        /// 256x256".
        /// </summary>
        private static string Describe(AlgoRh850Rv40F algo) =>
            string.Join(" | ", algo.MemoryRegions.Select(r => $"{r.Name} 0x{r.MemoryMapOffset:X} {r.NumberOfSlices}x{r.SliceSize}"));

        [Fact]
        public void StdInitBuildsItsRegionsWithTheIcuSAreaAndFlashOptionsLast()
        {
            var algo = new AlgoRh850Std();
            algo.Init();

            // The ICU-S area follows the data flash directly: 0xFF200000 + 15872 * 4 = 0xFF20F800,
            // which is also the start address the parameters report. The Flash Options region is
            // one 0x1400-byte (5120) slice.
            Assert.Equal("Code Flash 1 0x0 256x256 | Code Flash 2 0x10000 16128x256 | User Boot Flash 0x1000000 128x256 | " +
                         "Data Flash 0xFF200000 15872x4 | ICU-S Area 0xFF20F800 512x4 | Flash Options 0xF00000 1x5120", Describe(algo));
            Assert.Equal(0xFF20F800u, algo.Rv40FParms.IcuSlaveAreaStartAddress);
        }

        [Fact]
        public void P1cInitBuildsTheNormalAndTheChMap()
        {
            var algo = new AlgoRh850P1C();
            algo.Init();

            // Each region appears twice, once for the normal map and once for the CH map. Only
            // Flash Options differs between the two: 0xF00000 with 5120 bytes in one map and
            // 0xFF00000 with 0x100000 bytes in the other.
            Assert.Equal("Code Flash 1 0x0 256x256 | Code Flash 1 0x0 256x256 | Code Flash 2 0x10000 7936x256 | Code Flash 2 0x10000 7936x256 | " +
                         "Data Flash 0xFF200000 4096x16 | Data Flash 0xFF200000 4096x16 | ICUM Data Flash 0xFF300000 2048x16 | ICUM Data Flash 0xFF300000 2048x16 | " +
                         "Flash Options 0xF00000 1x5120 | Flash Options 0xFF00000 1x1048576", Describe(algo));
            // The CH-map Flash Options region is the very object exposed as FlashOptionsInCh, and
            // it closes the list.
            Assert.Same(algo.FlashOptionsInCh, algo.MemoryRegions.Last());
        }

        [Fact]
        public void InitRefusesTheOtherAlgorithmsBootRevision()
        {
            // Each algorithm is given the other algorithm's default DeviceType, so Init must
            // refuse it in both directions.
            var std = new AlgoRh850Std { DeviceType = new AlgoRh850P1C().DeviceType };
            var p1c = new AlgoRh850P1C { DeviceType = new AlgoRh850Std().DeviceType };

            // The wording tells the two refusals apart: the Std algorithm rejects a type that
            // "belongs to" the P1xC branch, and P1C rejects one that "belongs not to" it.
            Assert.Contains("belongs to Rh850P1xC algo-branch", Assert.Throws<ViperException>(std.Init).Message);
            Assert.Contains("belongs not to Rh850P1xC algo-branch", Assert.Throws<ViperException>(p1c.Init).Message);
        }

        /// <summary>
        /// The first case is accepted. The second sets a bit in the reserved range 4..0. The third
        /// pairs protection 0x80 with ID-authentication mode 0x00, which triggers the either/or
        /// error.
        /// </summary>
        [Theory]
        [InlineData(0xE0, 0xFF, null)]
        [InlineData(0x01, 0xFF, "Bits 4..0 are reserved")]
        [InlineData(0x80, 0x00, "Either Command Protection or ID Authentication")]
        public void StdFlashOptionsValidateTheProtectionSettings(byte protection, byte idAuthMode, string error)
        {
            var algo = new AlgoRh850Std();
            algo.Init();
            var options = (AlgoRh850StdFlashOptions)algo.FlashOptions;
            options.ProtectionByte.SetValue(new[] { protection });
            options.IdAuthenticationModeSelection.SetValue(new[] { idAuthMode });
            var errors = new Collection<DriverValidationError>();

            // Validate returns true when it found an error, and each failing case here yields
            // exactly one error.
            Assert.Equal(error != null, options.Validate(ref errors));
            if (error == null)
            {
                Assert.Empty(errors);
            }
            else
            {
                Assert.Contains(error, Assert.Single(errors).Message);
            }
        }

        /// <summary>
        /// Regions 0 and 1 share one blank check and one job, while region 5 gets its own.
        /// VerifyOnly keeps the two implicit-runspace operations but has no group operation and no
        /// blank checks.
        /// </summary>
        [Theory]
        [InlineData(JobProgVerifyProcess.ProgramOnly, "Impl Impl Group Blank[0,1] Job[0,1] Blank[5] Job[5]")]
        [InlineData(JobProgVerifyProcess.VerifyOnly, "Impl Impl Job[0,1] Job[5]")]
        public void StdQueueForTheJob(JobProgVerifyProcess process, string expected)
        {
            var algo = new AlgoRh850Std { JobProcessEnum = process };
            algo.Init();

            var queue = algo.ConstructOperationQueue(ExecutionFlowType.DriverJob, new[] { 0, 1, 5 });

            // Every operation type not named above is printed as a job together with its region
            // indexes.
            Assert.Equal(expected, string.Join(" ", queue.Select(op => op.Type switch
            {
                DriverOperationType.RunOperationInImplicitRunspace => "Impl",
                DriverOperationType.RunOperationInGroupRunspace => "Group",
                DriverOperationType.RunBlankCheckImplicitRunspace => $"Blank[{string.Join(",", op.Regions)}]",
                _ => $"Job[{string.Join(",", op.Regions)}]",
            })));
        }

        [Fact]
        public void StdDriverTestWithoutRegionsThrows()
        {
            var algo = new AlgoRh850Std();
            algo.Init();

            // A driver test with an empty region list is refused with a ViperException rather than
            // producing an empty queue.
            Assert.Throws<ViperException>(() => algo.ConstructOperationQueue(ExecutionFlowType.DriverTest, Array.Empty<int>()));
        }
    
        [Theory]
        [InlineData(typeof(AlgoRh850Std))]
        [InlineData(typeof(AlgoRh850P1C))]
        public void ValidateLeavesTheRangeStreamOpen(Type algorithm)
        {
            var algo = (AlgoRh850Rv40F)Activator.CreateInstance(algorithm);
            algo.Init();
            // 0x1400 bytes is the size of the Flash Options image. After Validate, the stream must
            // still be readable, which shows Validate did not dispose it.
            var stream = new MemoryStream(new byte[0x1400]);
            algo.MemoryRanges.Add(new MemoryRange(stream));
            var errors = new Collection<DriverValidationError>();

            algo.Validate(ref errors);

            Assert.True(stream.CanRead);
        }

        [Fact]
        public void IcuSVerifyInCrc32ModeComparesEachAlignedSliceOnItsOwn()
        {
            var (algo, _) = PoweredStd();
            // The first pre-region operation runs before the ICU-S verify starts.
            algo.PreRegionOperations[0].Run();
            var verify = algo.IcuSlaveArea.Operations.OfType<IConsumeDataV3>().First(o => o.Name == "Verify");
            // Slice numbers are absolute, so the first slice is 0xFF20F800 / 4 = 0x3FC83E00.
            long firstSlice = algo.IcuSlaveArea.MemoryMapOffset / algo.IcuSlaveArea.SliceSize;

            verify.BeginRange(algo.IcuSlaveArea, firstSlice);
            // The 512 slices are fed in steps of 0x100, which gives two writes of 0x400 bytes of
            // 0xFF each (0x100 slices of 4 bytes).
            for (long slice = firstSlice; slice < firstSlice + algo.IcuSlaveArea.NumberOfSlices; slice += 0x100)
            {
                var data = new Host.MultiSlice { SliceOffset = slice, NumberOfSlices = 0x100, Data = Enumerable.Repeat((byte)0xFF, 0x400).ToArray() };
                verify.BeginWrite(data);
                verify.EndWrite(data);
            }
            // No assertion follows, so the test passes when none of the begin, write or end calls
            // throws.
            verify.EndRange(null);
        }

        [Fact]
        public void NoDmaTransfersOfALengthThatIsNoMultipleOfFourKeepToTheArray()
        {
            var (_, device) = PoweredStd();
            var design = new AlgoSerialDesignRh850Rv40F(device);
            // Six bytes is not a multiple of four.
            var data = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 };
            var read = new byte[6];

            // Program, verify and read each return 0 at the data flash start. The read-back must
            // equal the six bytes written, which shows the transfers stayed within the arrays.
            Assert.Equal(0u, design.ProgramFlashNoDma(AlgoSerialDesignRh850Rv40F.DeviceCommands.PROGRAM_CMD, 0xFF200000, 6, data));
            Assert.Equal(0u, design.VerifyFlashNoDma(AlgoSerialDesignRh850Rv40F.DeviceCommands.READ_CMD, 0xFF200000, 6, data));
            Assert.Equal(0u, design.ReadMemoryNoDma(AlgoSerialDesignRh850Rv40F.DeviceCommands.READ_CMD, 0xFF200000, 6, read));
            Assert.Equal(data, read);
        }
    }
}
