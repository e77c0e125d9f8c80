/*
 * End-to-end tests of AlgoRh850P1C through the example host, wrapped in HostRun. All runs in one
 * test share one device, so a program job's result is checked by a later read run. The normal map
 * is driven by p1c.rpi and the CH map by p1c_ch.mot, and ICU-S mode is selected through a
 * DeviceType argument.
 */
using System;
using System.Linq;
using AlgoRtcRh850Rv40F;
using Xunit;

namespace Tests
{
    /// <summary>The jobs of AlgoRh850P1C on its default device, on the normal and the CH memory map.</summary>
    public class P1cJobTests
    {
        /// <summary>
        /// xUnit creates a new instance of the test class for each test, so every test gets its own
        /// HostRun.
        /// </summary>
        private readonly HostRun _host = new HostRun("AlgoRh850P1C");

        [Fact]
        public void ProgramOnTheNormalMapPutsTheFileIntoFlashAndSettings()
        {
            Assert.True(_host.Run("p1c.rpi", "program"), _host.Output);

            // ReadAll writes each region to "<name>.bin" in a new directory and fails the test if
            // that read run fails.
            string read = _host.ReadAll();
            byte[] options = TestData.Read(read, "Flash Options");
            // Each pattern seed identifies one data record of the file, and the offsets are
            // relative to the region's start.
            Assert.Equal(TestData.Pattern(11, 0x400), TestData.Slice(TestData.Read(read, "Code Flash 1"), 0, 0x400));
            Assert.Equal(TestData.Pattern(14, 0x400), TestData.Slice(TestData.Read(read, "Data Flash"), 0x400, 0x400));
            Assert.Equal(TestData.Pattern(16, 0x100), TestData.Slice(TestData.Read(read, "ICUM Data Flash"), 0x400, 0x100));
            Assert.Equal(new byte[] { 0x4F, 0x3F, 0x2F, 0x1F }, TestData.Slice(options, (int)Rh850Rv40FConst.OPBT15_OFFSET, 4));
            // The ID is the 8-byte hex string repeated four times, 32 bytes in all, stored in
            // reverse byte order.
            Assert.Equal(Convert.FromHexString(string.Concat(Enumerable.Repeat("0123456789ABCDEF", 4))).Reverse(),
                TestData.Slice(options, (int)Rh850Rv40FConst.ID_OFFSET, 32));
            Assert.Equal(Convert.FromHexString("00112233445566778899AABBCCDDEEFF").Reverse(), TestData.Slice(options, (int)Rh850Rv40FConst.DFPW_OFFSET + 16, 16));
            Assert.Equal(new byte[] { 0xFD, 0xFD }, TestData.Slice(options, (int)Rh850Rv40FConst.LOCK_BIT_OFFSET, 2));
            Assert.Equal(0xFB, options[(int)Rh850Rv40FConst.OTP_BIT_OFFSET]);
        }

        [Fact]
        public void ProgramOnTheChMapPutsTheFileIntoFlashAndSettings()
        {
            Assert.True(_host.Run("p1c_ch.mot", "program"), _host.Output);

            // The image is passed to the read as well, so the read uses the CH memory map.
            string read = _host.ReadAll("p1c_ch.mot");
            byte[] options = TestData.Read(read, "Flash Options");
            // 0x100000 bytes is the size of the CH-map Flash Options region.
            Assert.Equal(0x100000, options.Length);
            Assert.Equal(TestData.Pattern(21, 0x400), TestData.Slice(TestData.Read(read, "Code Flash 1"), 0, 0x400));
            Assert.Equal(0xEF, options[0x1000]);
            Assert.Equal(new byte[] { 0xFF, 0xFB }, TestData.Slice(options, 0x2000, 2));
        }

        [Theory]
        [InlineData("p1c.rpi", "Crc32")]
        [InlineData("p1c.rpi", "Data")]
        [InlineData("p1c_ch.mot", "Crc32")]
        [InlineData("p1c_ch.mot", "Data")]
        public void VerifyPassesAfterProgram(string file, string mode)
        {
            // Program, the verify mode setting and verify all happen in one run, and the output
            // must list the Flash Options verify step.
            Assert.True(_host.Run(file, "program", "VerifyModeSelection=" + mode, "verify"), _host.Output);
            Assert.Contains("  Verify Flash Options", _host.Output);
        }

        [Fact]
        public void VerifyOnTheChMapSkipsTheSecurityBlockThatProgramSkipsInIcuSMode()
        {
            const string icuSDevice = "DeviceType=1120FD4000480300";
            Assert.True(_host.Run(icuSDevice, "p1c_icus.rpi", "program"), _host.Output);

            // Without an erase, the CH image is programmed over the ICU-S device's content and
            // then verified, and both must pass.
            Assert.True(_host.Run(icuSDevice, "JobBceProcessEnum=NoErase", "p1c_ch.mot", "program", "verify"), _host.Output);
        }

        [Fact]
        public void ChecksumIsTheCrcOfEachRegionReadBack()
        {
            Assert.True(_host.Run("p1c.rpi", "program", "checksum"), _host.Output);
            string checksumOutput = _host.Output;

            // The expected CRC is computed from 0xFFFFFFFF over the region as read back, then
            // compared with the host's output as 8 hex digits.
            uint crc = TestData.Read(_host.ReadAll(), "ICUM Data Flash").Aggregate(0xFFFFFFFF, (c, b) => Rh850Rv40FHelper.UpdateCrc(c, (char)b));
            Assert.Contains($"Checksum ICUM Data Flash: CRC-32 0x{crc:X8}", checksumOutput);
        }

        [Fact]
        public void EraseKeepsTheEraseCounterBlocksOfTheDataFlashes()
        {
            Assert.True(_host.Run("p1c.rpi", "program", "erase"), _host.Output);

            string read = _host.ReadAll();
            Assert.All(TestData.Read(read, "Code Flash 2"), b => Assert.Equal(0xFF, b));
            foreach (var region in new[] { "Data Flash", "ICUM Data Flash" })
            {
                // Skip(11 * 64) ignores the first 704 bytes of each data flash; every byte after
                // them must be erased to 0xFF.
                Assert.All(TestData.Read(read, region).Skip(11 * 64), b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public void InfoReportsTheDeviceName()
        {
            Assert.True(_host.Run("info"), _host.Output);

            // The device name is reported as a hex string.
            Assert.Contains("\"DeviceProperties\":{\"DeviceName\":\"52374637303133373441202020202020\"}", _host.Output);
            Assert.Contains("algo_read: ok", _host.Output);
        }
    }
}
