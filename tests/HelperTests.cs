/*
 * Tests of Rh850Rv40FHelper: the CRC update, big-endian conversions, RPI detection and checksum
 * judgement, and translation of RPI files from tests/data into S-record text. Crc folds a byte
 * array through UpdateCrc one byte at a time from a given starting value, so a running CRC can be
 * carried over into a later call.
 */
using System.Linq;
using System.Text;
using AlgoRtcRh850Rv40F;
using Xunit;

namespace Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Each byte is widened to char because that is the type UpdateCrc takes.
        /// </summary>
        private static uint Crc(uint crc, byte[] data) => data.Aggregate(crc, (c, b) => Rh850Rv40FHelper.UpdateCrc(c, (char)b));

        [Fact]
        public void UpdateCrcComputesCrc32Mpeg2()
        {
            var blank = Enumerable.Repeat((byte)0xFF, 1024).ToArray();
            uint oneKb = Crc(0xFFFFFFFF, blank);

            Assert.Equal(Rh850Rv40FConst.CRC32_MPEG2_1KB_FF, oneKb);
            // Feeding a second KB of 0xFF into the first KB's result must give the 2 KB constant,
            // so a CRC can be continued across calls.
            Assert.Equal(Rh850Rv40FConst.CRC32_MPEG2_2KB_FF, Crc(oneKb, blank));
            // 0x0376E6E7 is the standard CRC-32/MPEG-2 check value for the ASCII string
            // "123456789".
            Assert.Equal(0x0376E6E7u, Crc(0xFFFFFFFF, Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void BigEndianConversionsUseTheOffset()
        {
            var data = new byte[] { 0xEE, 0x12, 0x34, 0x56, 0x78, 0xEE };

            // Offset 1 reads bytes 12 34 56 78 with the most significant byte first, and offset 3
            // reads 56 78.
            Assert.Equal(0x12345678u, Rh850Rv40FHelper.UintFromByteArrayBigEndian(data, 1));
            Assert.Equal(0x5678, Rh850Rv40FHelper.WordFromByteArrayBigEndian(data, 3));

            // The value is written most significant byte first into indexes 2 to 5, overwriting
            // them; indexes 0 and 1 keep their old bytes.
            Rh850Rv40FHelper.ByteArrayFromUintBigEndian(0xA1B2C3D4, ref data, 2);
            Assert.Equal(new byte[] { 0xEE, 0x12, 0xA1, 0xB2, 0xC3, 0xD4 }, data);
        }

        [Fact]
        public void RpiFileIsDetectedOnlyByItsHeader()
        {
            // The RPI file is recognised, while the S-record file is not.
            Assert.True(Rh850Rv40FHelper.DetectRpiFile(TestData.Path("std.rpi")));
            Assert.False(Rh850Rv40FHelper.DetectRpiFile(TestData.Path("p1c_ch.mot")));
        }

        [Theory]
        [InlineData("std.rpi", 0)]
        [InlineData("std_badcrc.rpi", 1)]
        [InlineData("std_nocrc.rpi", -1)]
        public void RpiChecksumIsJudged(string file, int expected)
        {
            // The return value is 0 for a correct file CRC, 1 for a wrong one and -1 when the file
            // has no CRC.
            Assert.Equal(expected, Rh850Rv40FHelper.ValidateRpiFile(TestData.Path(file)));
        }

        [Fact]
        public void TranslatedRpiPutsTheOptionsIntoTheFlashOptionsImage()
        {
            // The translation is ASCII S-record text with one record per line.
            var records = Encoding.ASCII.GetString(Rh850Rv40FHelper.TranslateRpiFile(TestData.Path("std.rpi"))).Split('\n');

            Assert.StartsWith("S3150000000001080F161D", records[0]);
            Assert.Contains("S30600F000000009", records);            // Protection 00
            Assert.Contains("S30900F00028403020103E", records);      // OPBT0 0x10203040, little-endian
            Assert.Contains("S32500F01000DEFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF1B", records); // blocks 0 and 5 locked
            // The Length filter skips the empty string that a trailing newline leaves after Split,
            // so the last real record must be the S7 end record.
            Assert.Equal("S70500000000FA", records.Last(r => r.Length > 0));

            var idAuth = Encoding.ASCII.GetString(Rh850Rv40FHelper.TranslateRpiFile(TestData.Path("std_idauth.rpi"))).Split('\n');
            Assert.Contains("S31500F01200FFEEDDCCBBAA99887766554433221100F0", idAuth); // IdCode stored reversed
            Assert.Contains("S30600F013F10005", idAuth);             // IdAuth 00
        }
    }
}
