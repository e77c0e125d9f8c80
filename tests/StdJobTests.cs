/*
 * End-to-end tests of AlgoRh850Std through the example host. Each test's HostRun keeps one device,
 * so program, verify, erase and read runs act on what earlier runs left behind. The tests cover
 * where an RPI file's data and options land, verify in both modes, checksum, blank check and
 * erase, device info, RPI checks, ICU-S selection, and a failing power-up.
 */
using System.Linq;
using AlgoRtcRh850Rv40F;
using Xunit;

namespace Tests
{
    /// <summary>The jobs of AlgoRh850Std on its default device, through the example host.</summary>
    public class StdJobTests
    {
        private readonly HostRun _host = new HostRun("AlgoRh850Std");

        [Fact]
        public void ProgramPutsTheFileIntoFlashAndSettings()
        {
            Assert.True(_host.Run("std.rpi", "program"), _host.Output);

            string read = _host.ReadAll();
            byte[] codeFlash2 = TestData.Read(read, "Code Flash 2");
            byte[] dataFlash = TestData.Read(read, "Data Flash");
            byte[] options = TestData.Read(read, "Flash Options");
            // The whole Code Flash 1 is checked: 0x400 pattern bytes followed by 0xFC00 bytes of
            // 0xFF, 0x10000 bytes in total (256 slices of 256).
            Assert.Equal(TestData.Pattern(1, 0x400).Concat(Enumerable.Repeat((byte)0xFF, 0xFC00)), TestData.Read(read, "Code Flash 1"));
            Assert.Equal(TestData.Pattern(3, 0x100), TestData.Slice(codeFlash2, 0x10100, 0x100));
            Assert.Equal(TestData.Pattern(4, 0x400), TestData.Slice(TestData.Read(read, "User Boot Flash"), 0, 0x400));
            Assert.Equal(TestData.Pattern(6, 0x30), TestData.Slice(dataFlash, 0x810, 0x30));
            // Offset 0x28 holds OPBT0 = 0x10203040, stored with the low byte first.
            Assert.Equal(new byte[] { 0x40, 0x30, 0x20, 0x10 }, TestData.Slice(options, 0x28, 4));
            Assert.Equal(0xDE, options[(int)Rh850Rv40FConst.LOCK_BIT_OFFSET]);
            Assert.Equal(0xF7, options[(int)Rh850Rv40FConst.OTP_BIT_OFFSET]);
        }

        [Theory]
        [InlineData("VerifyModeSelection=Crc32", "CRC32-Verify failed in address range 0x0-0x3FF.")]
        [InlineData("VerifyModeSelection=Data", "Verify Flash failed with error ERROR_STATUS_PKT_STS (0x810400) in address range 0x0-0x3FF.")]
        public void VerifyComparesAlignedAndUnalignedRanges(string mode, string alignedFailure)
        {
            // Programming followed by verifying the same file passes in either mode.
            Assert.True(_host.Run("std.rpi", "program", mode, "verify"), _host.Output);

            Assert.False(_host.Run(mode, "std_nocrc.rpi", "verify"));
            // The failure in range 0x0-0xFF gives the same data-compare message in both modes.
            Assert.Contains("verify: FAILED: DUT0: Verify Flash failed with error ERROR_STATUS_PKT_STS (0x810400) in address range 0x0-0xFF.", _host.Output);

            Assert.False(_host.Run("std_other.rpi", "program", mode, "std.rpi", "verify"));
            // The failure in range 0x0-0x3FF differs by mode: a CRC32 message in Crc32 mode, a
            // data-compare message in Data mode.
            Assert.Contains(alignedFailure, _host.Output);
        }

        [Fact]
        public void ChecksumIsTheCrcOfEachRegionReadBack()
        {
            Assert.True(_host.Run("std.rpi", "program", "checksum"), _host.Output);
            string checksumOutput = _host.Output;

            uint crc = TestData.Read(_host.ReadAll(), "User Boot Flash").Aggregate(0xFFFFFFFF, (c, b) => Rh850Rv40FHelper.UpdateCrc(c, (char)b));
            Assert.Contains($"Checksum User Boot Flash: CRC-32 0x{crc:X8}", checksumOutput);
        }

        [Fact]
        public void EraseLeavesTheDeviceBlankAndProgramWithoutEraseNeedsIt()
        {
            Assert.True(_host.Run("std.rpi", "program"), _host.Output);
            // Programming again with NoErase fails the blank check at the start of Code Flash 1.
            Assert.False(_host.Run("JobBceProcessEnum=NoErase", "std.rpi", "program"));
            Assert.Contains("program: FAILED: Blank check failed: Code Flash 1 is not blank at 0x0.", _host.Output);

            Assert.True(_host.Run("erase"), _host.Output);

            string read = _host.ReadAll();
            // Only these four regions must read back as 0xFF; Flash Options is not checked.
            foreach (var region in new[] { "Code Flash 1", "Code Flash 2", "User Boot Flash", "Data Flash" })
            {
                Assert.All(TestData.Read(read, region), b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public void InfoReportsTheDeviceName()
        {
            Assert.True(_host.Run("info"), _host.Output);

            Assert.Contains("\"DeviceProperties\":{\"DeviceName\":\"52374637303134363220202020202020\"}", _host.Output);
            Assert.Contains("algo_read: ok", _host.Output);
        }

        [Theory]
        [InlineData("std_badcrc.rpi", false, "Wrong CRC! Corrupted RPI file found!")]
        [InlineData("std_nocrc.rpi", true, "RPI file found, missing file CRC.")]
        [InlineData("std_reserved.rpi", false, "program: FAILED: Invalid value in Protection Byte (=0x01). Bits 4..0 are reserved and should be left 0.")]
        public void RpiFileIsCheckedBeforeTheJob(string file, bool passes, string message)
        {
            // A wrong CRC or reserved protection bits stop the job. A missing CRC only adds a
            // message, and the job still passes.
            Assert.Equal(passes, _host.Run(file, "program"));
            Assert.Contains(message, _host.Output);
        }

        [Fact]
        public void IcuSSelectionValidatesTheIcuSArea()
        {
            Assert.True(_host.Run("std_icus.rpi", "program", "verify"), _host.Output);

            Assert.False(_host.Run("read:" + System.IO.Path.GetTempPath()));
            // ICU-S validation blocks reads of its area: 0xFF20F800 + 512 * 4 - 1 = 0xFF20FFFF.
            Assert.Contains("ICU-S is validated. Address range 0xFF20F800-0xFF20FFFF is not accessible.", _host.Output);
        }

        [Fact]
        public void CoreSupplyOffFailsTheInit()
        {
            // With the core supply at 0, entering programming mode times out, so even info fails.
            Assert.False(_host.Run("CoreVoltage=0", "info"));
            Assert.Contains("Error entering programming mode. Error code STATUS_HSL_TIMEOUT_ERROR (0xE1000000).", _host.Output);
        }
    }
}
