using System;
using System.IO;
using System.Linq;

namespace Tests
{
    /// <summary>The files of tests/data and the byte patterns their flash data sections hold.</summary>
    internal static class TestData
    {
        public static string Path(string name) => System.IO.Path.Combine(AppContext.BaseDirectory, "data", name);

        /// <summary>Byte i of the pattern a data record was made with: (i * 7 + seed) mod 256.</summary>
        public static byte[] Pattern(int seed, int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();

        public static byte[] Read(string directory, string region) => File.ReadAllBytes(System.IO.Path.Combine(directory, region + ".bin"));

        public static byte[] Slice(byte[] data, int offset, int length) => data.Skip(offset).Take(length).ToArray();
    }
}
