using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoRtcRh850Rv40F;
using AlgoRtcRh850Rv40F.Rh850P1xC;
using AlgoRtcRh850Rv40F.Rh850Std;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Xunit;

namespace Tests
{
    public class AlgorithmTests
    {
        private static string Describe(AlgoRh850Rv40F algo) =>
            string.Join(" | ", algo.MemoryRegions.Select(r => $"{r.Name} 0x{r.MemoryMapOffset:X} {r.NumberOfSlices}x{r.SliceSize}"));

        [Fact]
        public void StdInitBuildsItsRegionsWithTheIcuSAreaAndFlashOptionsLast()
        {
            var algo = new AlgoRh850Std();
            algo.Init();

            Assert.Equal("Code Flash 1 0x0 256x256 | Code Flash 2 0x10000 16128x256 | User Boot Flash 0x1000000 128x256 | " +
                         "Data Flash 0xFF200000 15872x4 | ICU-S Area 0xFF20F800 512x4 | Flash Options 0xF00000 1x5120", Describe(algo));
            Assert.Equal(0xFF20F800u, algo.Rv40FParms.IcuSlaveAreaStartAddress);
        }

        [Fact]
        public void P1cInitBuildsTheNormalAndTheChMap()
        {
            var algo = new AlgoRh850P1C();
            algo.Init();

            Assert.Equal("Code Flash 1 0x0 256x256 | Code Flash 1 0x0 256x256 | Code Flash 2 0x10000 7936x256 | Code Flash 2 0x10000 7936x256 | " +
                         "Data Flash 0xFF200000 4096x16 | Data Flash 0xFF200000 4096x16 | ICUM Data Flash 0xFF300000 2048x16 | ICUM Data Flash 0xFF300000 2048x16 | " +
                         "Flash Options 0xF00000 1x5120 | Flash Options 0xFF00000 1x1048576", Describe(algo));
            Assert.Same(algo.FlashOptionsInCh, algo.MemoryRegions.Last());
        }

        [Fact]
        public void InitRefusesTheOtherAlgorithmsBootRevision()
        {
            var std = new AlgoRh850Std { DeviceType = new AlgoRh850P1C().DeviceType };
            var p1c = new AlgoRh850P1C { DeviceType = new AlgoRh850Std().DeviceType };

            Assert.Contains("belongs to Rh850P1xC algo-branch", Assert.Throws<ViperException>(std.Init).Message);
            Assert.Contains("belongs not to Rh850P1xC algo-branch", Assert.Throws<ViperException>(p1c.Init).Message);
        }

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

        [Theory]
        [InlineData(JobProgVerifyProcess.ProgramOnly, "Impl Impl Group Blank[0,1] Job[0,1] Blank[5] Job[5]")]
        [InlineData(JobProgVerifyProcess.VerifyOnly, "Impl Impl Job[0,1] Job[5]")]
        public void StdQueueForTheJob(JobProgVerifyProcess process, string expected)
        {
            var algo = new AlgoRh850Std { JobProcessEnum = process };
            algo.Init();

            var queue = algo.ConstructOperationQueue(ExecutionFlowType.DriverJob, new[] { 0, 1, 5 });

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

            Assert.Throws<ViperException>(() => algo.ConstructOperationQueue(ExecutionFlowType.DriverTest, Array.Empty<int>()));
        }
    }
}
