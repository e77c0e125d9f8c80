/*
 * Converts numbers to and from big-endian bytes, computes CRC-32/MPEG-2 one byte at a time, and
 * turns an RPI file into Motorola S-record text. DetectRpiFile recognises an RPI file by its
 * header lines. ValidateRpiFile feeds every byte before the [Checksum] line through UpdateCrc and
 * compares the result with the stored value. TranslateRpiFile splits the file into sections,
 * copies the flash-data records, and encodes the option, lock-bit and OTP values as S3 records.
 * AppendS3 builds those records, writing their addresses with ByteArrayFromUintBigEndian, and all
 * hex settings go through ParseHex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DataIO.Logger;

namespace AlgoRtcRh850Rv40F
{
    /// <summary>
    /// Byte order conversions, the CRC-32/MPEG-2 used by the RV40F commands, and the RPI (Renesas
    /// Flash Programmer Image) file support of the file loader.
    /// </summary>
    public static class Rh850Rv40FHelper
    {
        /// <summary>
        /// One logger for the class, used only through WriteDebugLine.
        /// </summary>
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Compared against a whole trimmed line, so text before or after it on the line makes the
        /// match fail.
        /// </summary>
        private const string RpiTypeLine = "Type=Renesas Flash Programmer Image File";
        /// <summary>
        /// Found with an ordinal search over the whole file text, so the first occurrence anywhere
        /// in the file counts.
        /// </summary>
        private const string RpiChecksumSection = "[Checksum]";

        public static void WriteDebugLine(string message)
        {
            Logger.Debug(message);
        }

        public static uint UintFromByteArrayBigEndian(byte[] data, int offset)
        {
            // The first byte becomes the top byte. For example, bytes 12 34 56 78 at offset give
            // 0x12345678; offset+3 must be inside the array.
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }

        public static ushort WordFromByteArrayBigEndian(byte[] data, int offset)
        {
            // Bytes 0xAB 0xCD give 0xABCD.
            return (ushort)(data[offset] << 8 | data[offset + 1]);
        }

        /// <summary>
        /// Writes four bytes into the caller's existing array, most significant byte first;
        /// offset+4 must not exceed its length. AppendS3 uses this for the 32-bit record address.
        /// </summary>
        public static void ByteArrayFromUintBigEndian(uint value, ref byte[] data, int offset = 0)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
        }

        /// <summary>
        /// One byte of CRC-32/MPEG-2: polynomial 0x04C11DB7, MSB first, no reflection and no final
        /// xor. Callers seed the CRC with 0xFFFFFFFF.
        /// </summary>
        public static uint UpdateCrc(uint crc, char c)
        {
            // Only the low 8 bits of the char are used; they are xored into the top byte of the
            // CRC because the polynomial is processed MSB first.
            crc ^= (uint)(byte)c << 24;
            for (int bit = 0; bit < 8; bit++)
            {
                // Shifts out one bit; when the bit leaving was set, the polynomial is xored in.
                // Eight rounds consume the byte.
                crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            }
            return crc;
        }

        public static bool IsByteArrayBlank(byte[] data, uint offset, uint length)
        {
            // A length of 0 checks nothing and returns true.
            for (uint i = offset; i < offset + length; i++)
            {
                // Each byte must equal the device's blank value; the first other byte ends the
                // scan.
                if (data[i] != Rh850Rv40FConst.RV40F_BLANKSTATE)
                {
                    return false;
                }
            }
            return true;
        }

        public static string ConvertByteArrayToString(byte[] data, string separator)
        {
            // Two uppercase hex digits per byte. For example, {0x0A, 0xFF} with " " gives "0A FF",
            // and an empty array gives "".
            return string.Join(separator, data.Select(b => b.ToString("X2")));
        }

        #region RPI file

        public static bool DetectRpiFile(string filePath)
        {
            // The whole file is read into memory just to test the header.
            var lines = File.ReadAllLines(filePath);
            // The first line must be [Header] after trimming, and the type line may appear on any
            // line; an empty file is not an RPI file.
            return lines.Length > 0 && lines[0].Trim() == "[Header]" && lines.Any(l => l.Trim() == RpiTypeLine);
        }

        /// <summary>
        /// -1 when the file holds no checksum, 1 when the checksum differs from the CRC-32/MPEG-2 of
        /// every byte before the [Checksum] line, 0 when it matches.
        /// </summary>
        public static int ValidateRpiFile(string filePath)
        {
            byte[] content = File.ReadAllBytes(filePath);
            // ASCII decoding gives one char per byte, so the index found in the text is also a
            // byte index into content.
            string text = Encoding.ASCII.GetString(content);
            int sectionStart = text.IndexOf(RpiChecksumSection, StringComparison.Ordinal);
            if (sectionStart < 0)
            {
                return -1;
            }

            // Only lines from the [Checksum] section onward are searched, and the first line
            // beginning with Checksum= supplies the value.
            string value = text.Substring(sectionStart).Split('\n').Select(l => l.Trim())
                .Where(l => l.StartsWith("Checksum=")).Select(l => l.Substring("Checksum=".Length)).FirstOrDefault();
            if (string.IsNullOrEmpty(value))
            {
                return -1;
            }

            // Same seed as the Checksum job in the host, so both CRCs are computed the same way.
            uint crc = 0xFFFFFFFF;
            // Covers bytes 0 to sectionStart-1; the [Checksum] line and everything after it are
            // excluded from the CRC.
            for (int i = 0; i < sectionStart; i++)
            {
                crc = UpdateCrc(crc, (char)content[i]);
            }
            // A value that is not hex makes ParseHex throw instead of returning 1.
            return crc == ParseHex(value) ? 0 : 1;
        }

        /// <summary>
        /// Translates an RPI file to Motorola S-records: the data records of the flash data sections,
        /// then the flash options, lock bits and OTP as S3 records of the flash-options image.
        /// </summary>
        public static byte[] TranslateRpiFile(string filePath)
        {
            var sections = ReadRpiSections(filePath);
            var output = new StringBuilder();

            // FLASHDATA0 comes before FLASHDATA1; a missing section is skipped.
            foreach (RpiFileSections section in new[] { RpiFileSections.FLASHDATA0, RpiFileSections.FLASHDATA1 })
            {
                if (sections.TryGetValue(section.ToString(), out var records))
                {
                    // Only data records (S1, S2, S3) are copied, so header and end records of the
                    // sections drop out and one end record is appended at the end.
                    foreach (var record in records.Where(r => r.StartsWith("S1") || r.StartsWith("S2") || r.StartsWith("S3")))
                    {
                        output.Append(record).Append('\n');
                    }
                }
            }

            if (sections.TryGetValue(RpiFileSections.FLASHOPTIONS.ToString(), out var optionLines))
            {
                // Lines without exactly one '=' are ignored. Keys match in any case, and a
                // repeated key throws in ToDictionary.
                var options = optionLines.Select(l => l.Split('=')).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);

                options.TryGetValue("Protection", out var protection);
                // The protection byte goes at options offset 0, and is 0 when the key is missing
                // or empty. A value above 0xFF keeps only its low byte.
                AppendS3(output, 0, new[] { string.IsNullOrEmpty(protection) ? (byte)0 : (byte)ParseHex(protection) });

                for (uint i = 0; i < 16; i++)
                {
                    if (options.TryGetValue($"OPBT{i}", out var opbt))
                    {
                        // Each OPBTn gives four bytes from BitConverter, which follow the
                        // machine's byte order, placed n*OPBT_LENGTH after OPBT_OFFSET. Missing
                        // indexes are skipped.
                        AppendS3(output, Rh850Rv40FConst.OPBT_OFFSET + i * Rh850Rv40FConst.OPBT_LENGTH, BitConverter.GetBytes(ParseHex(opbt)));
                    }
                }

                foreach (var (key, offset) in new[] { ("IdCode", Rh850Rv40FConst.ID_OFFSET), ("CFPW", Rh850Rv40FConst.CFPW_OFFSET), ("DFPW", Rh850Rv40FConst.DFPW_OFFSET) })
                {
                    if (options.TryGetValue(key, out var code))
                    {
                        // The hex string's bytes are reversed, so "0x0102" is written as 02 01.
                        // FromHexString needs an even number of digits.
                        AppendS3(output, offset, Convert.FromHexString(StripHexPrefix(code)).Reverse().ToArray());
                    }
                }

                foreach (var (key, offset) in new[] { ("IcuS", Rh850Rv40FConst.ICU_S_OFFSET), ("IdAuth", Rh850Rv40FConst.ID_AUTH_OFFSET), ("Spd", Rh850Rv40FConst.SPD_OFFSET), ("IdSel", Rh850Rv40FConst.IDSEL_OFFSET) })
                {
                    if (options.TryGetValue(key, out var setting))
                    {
                        // Single-byte settings keep the low byte of the parsed value, so "0x1FF"
                        // writes 0xFF.
                        AppendS3(output, offset, new[] { (byte)ParseHex(setting) });
                    }
                }
            }

            // Lock bits and then OTP bits follow the options. Each is written only if its section
            // has Count above 0.
            AppendBlockBits(output, sections, RpiFileSections.LOCKBIT, Rh850Rv40FConst.LOCK_BIT_OFFSET);
            AppendBlockBits(output, sections, RpiFileSections.OTP, Rh850Rv40FConst.OTP_BIT_OFFSET);

            // One S7 end record closes the output after all data records.
            output.Append("S70500000000FA\n");
            return Encoding.ASCII.GetBytes(output.ToString());
        }

        /// <summary>The lines of each [Section] of an RPI file, keyed by the section name, any case.</summary>
        private static Dictionary<string, List<string>> ReadRpiSections(string filePath)
        {
            // Section names match in any case; a repeated header replaces the lines gathered under
            // the earlier one.
            var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string> current = null;
            foreach (var rawLine in File.ReadLines(filePath))
            {
                // Trimming makes indented headers count and turns whitespace-only lines into empty
                // ones, which are then dropped.
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = new List<string>();
                    sections[line.Substring(1, line.Length - 2)] = current;
                }
                else if (current != null && line.Length > 0)
                {
                    current.Add(line);
                }
            }
            return sections;
        }

        /// <summary>98 bytes of 0xFF with bit n cleared for each Block=n, written when Count is above 0.</summary>
        private static void AppendBlockBits(StringBuilder output, Dictionary<string, List<string>> sections, RpiFileSections section, uint offset)
        {
            if (!sections.TryGetValue(section.ToString(), out var lines))
            {
                return;
            }

            var entries = lines.Select(l => l.Split('=')).Where(p => p.Length == 2).ToList();
            // The first Count entry wins; without one, FirstOrDefault gives 0 and nothing is
            // written.
            int count = entries.Where(p => p[0].Trim() == "Count").Select(p => int.Parse(p[1].Trim(), CultureInfo.InvariantCulture)).FirstOrDefault();
            if (count <= 0)
            {
                return;
            }

            // Starts with every bit in the blank state, so only the listed blocks change.
            var bits = Enumerable.Repeat(Rh850Rv40FConst.RV40F_BLANKSTATE, (int)Rh850Rv40FConst.LB_LENGTH).ToArray();
            // At most Count Block entries are used, in file order; extra ones are ignored.
            foreach (var block in entries.Where(p => p[0].Trim() == "Block").Take(count))
            {
                int n = int.Parse(block[1].Trim(), CultureInfo.InvariantCulture);
                // Block n clears bit n%8 of byte n/8. For example, Block=10 clears bit 2 of byte
                // 1, turning 0xFF into 0xFB.
                bits[n / 8] &= (byte)~(1 << (n % 8));
            }
            AppendS3(output, offset, bits);
        }

        /// <summary>S3 records of at most 32 data bytes for data at an offset of the flash-options image.</summary>
        private static void AppendS3(StringBuilder output, uint offset, byte[] data)
        {
            // Splits the data into pieces of 32 bytes: 98 bytes become records of 32, 32, 32 and 2
            // bytes.
            for (int start = 0; start < data.Length; start += 32)
            {
                int length = Math.Min(32, data.Length - start);
                // The record holds a count byte, four address bytes, the data and one checksum
                // byte.
                var record = new byte[length + 6];
                // The count covers address, data and checksum: 4 + length + 1.
                record[0] = (byte)(length + 5);
                // The address is the options area's start in the image plus the field offset plus
                // how far into the data this piece starts.
                ByteArrayFromUintBigEndian(Rh850Rv40FConst.CFG_AREA_START_IN_IMAGE + offset + (uint)start, ref record, 1);
                Array.Copy(data, start, record, 5, length);
                // The checksum is the ones' complement of the low byte of the sum of all preceding
                // record bytes.
                byte checksum = (byte)~record.Take(record.Length - 1).Sum(b => b);
                record[record.Length - 1] = checksum;
                output.Append("S3").Append(Convert.ToHexString(record)).Append('\n');
            }
        }

        private static string StripHexPrefix(string value)
        {
            // The prefix is removed in any case, so "0X1F" becomes "1F".
            return value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value.Substring(2) : value;
        }

        private static uint ParseHex(string value)
        {
            // NumberStyles.HexNumber does not accept a 0x prefix, so it is stripped first. For
            // example, "0x1A" gives 26.
            return uint.Parse(StripHexPrefix(value), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
