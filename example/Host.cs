// Does the part of the host program that loads the algorithm (the host program cannot be had): creates
// the algorithm with the user's settings, loads the image into its memory regions, builds each job's
// operation queue and runs it, slice by slice, against one device stand-in for the whole run.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using AlgoBase;
using AlgoFoundation;
using AlgoRtcRh850Rv40F;
using AlgoRtcRh850Rv40F.Rh850P1xC;
using AlgoRtcRh850Rv40F.Rh850Std;
using DataIO.Viper.DriverBase.AlgorithmFP;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using DeviceStandIn;
using ViperExceptions;

namespace Example
{
    /// <summary>
    /// Drives the algorithm from command-line arguments. One device object serves every job of
    /// every Run, while each job builds a fresh algorithm from the current settings and image.
    /// </summary>
    public class Host
    {
        /// <summary>The slices one transfer hands to an operation.</summary>
        public class MultiSlice : IMultiSlice
        {
            public long SliceOffset { get; set; }
            public long NumberOfSlices { get; set; }
            /// <summary>
            /// Holds NumberOfSlices times the region's SliceSize bytes in both WriteRanges and
            /// ReadRegion.
            /// </summary>
            public byte[] Data { get; set; }
        }

        /// <summary>A region of the chosen memory map, with the image's data for it.</summary>
        private class RegionData
        {
            /// <summary>
            /// The region's position in the algorithm's MemoryRegions, which is how queue steps and
            /// ConstructOperationQueue refer to it.
            /// </summary>
            public int Index;
            public MemoryRegionV4 Region;
            /// <summary>
            /// The whole region, filled with the region's Pad byte wherever the image has no data.
            /// </summary>
            public byte[] Data;
            /// <summary>
            /// One flag per slice, set when any image byte falls into that slice.
            /// </summary>
            public bool[] SliceHasData;
            public bool HoldsData => SliceHasData.Any(s => s);
        }

        private readonly TextWriter _out;
        /// <summary>
        /// Inserted once, from the first algorithm set up, and kept for the whole life of the Host.
        /// </summary>
        private readonly Rh850Device _device = new Rh850Device();
        /// <summary>
        /// Kept in argument order; a later value for the same property is written after an earlier
        /// one, so it wins.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _settings = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Null until a file is loaded; while null, every region of the map is enabled and holds
        /// only padding.
        /// </summary>
        private List<(uint Address, byte[] Data)> _image;
        private Type _algorithmType;

        public Host(TextWriter output)
        {
            _out = output;
        }

        /// <summary>
        /// The algorithm's name, then in order: a path sets the image for the jobs after it,
        /// Name=Value a setting, any other word is a job. Returns 0 when every job passed. Every run
        /// of a host works on the same device.
        /// </summary>
        public int Run(string[] args)
        {
            // Settings and image are reset on each call, but the device is not.
            _settings.Clear();
            _image = null;
            // Matched exactly, including case, against the two class names.
            _algorithmType = args.Length == 0 ? null : args[0] switch
            {
                nameof(AlgoRh850Std) => typeof(AlgoRh850Std),
                nameof(AlgoRh850P1C) => typeof(AlgoRh850P1C),
                _ => null,
            };
            if (_algorithmType == null)
            {
                _out.WriteLine("usage: <AlgoRh850Std|AlgoRh850P1C> [file | Name=Value | program | verify | checksum | erase | read:DIR | info] ...");
                // 2 means bad usage, unlike 1 for a failed file or job.
                return 2;
            }

            foreach (var arg in args.Skip(1))
            {
                // Splits at the first '=', so "A=B=C" sets A to "B=C". A leading '=' gives
                // separator 0, so the argument is not a setting.
                int separator = arg.IndexOf('=');
                if (separator > 0)
                {
                    _settings.Add(new KeyValuePair<string, string>(arg.Substring(0, separator), arg.Substring(separator + 1)));
                }
                else if (File.Exists(arg))
                {
                    if (!LoadImage(arg))
                    {
                        return 1;
                    }
                }
                else if (!RunJob(arg))
                {
                    return 1;
                }
            }
            return 0;
        }

        private bool LoadImage(string path)
        {
            // A fresh algorithm instance is used only as the file loader.
            var loader = (IFileLoader)Activator.CreateInstance(_algorithmType);
            string text = null;
            // A pattern such as "*.ext" is reduced to ".ext" and compared with the end of the
            // path, ignoring case. Files with other endings are read as S-records directly.
            if (loader.GetFileExtensions().Any(pattern => path.EndsWith(pattern.TrimStart('*'), StringComparison.OrdinalIgnoreCase)))
            {
                var (accepted, message) = loader.DetectTranslatedImage(path);
                if (message != null)
                {
                    _out.WriteLine($"{path}: {message}");
                }
                // Rejected with a message means a recognised file that cannot be used. Rejected
                // without a message means not the loader's format, so the file falls through to
                // the S-record reader.
                if (!accepted && message != null)
                {
                    return false;
                }
                if (accepted)
                {
                    // The translation goes through a temporary file because TranslateImage writes
                    // to a stream. The text is read back and the file deleted.
                    string translated = Path.GetTempFileName();
                    using (var stream = new FileStream(translated, FileMode.Create))
                    {
                        loader.TranslateImage(path, stream);
                    }
                    text = File.ReadAllText(translated);
                    File.Delete(translated);
                }
            }
            // Replaces any earlier image; only the jobs after this argument use it.
            _image = ParseSRecords(text ?? File.ReadAllText(path));
            return true;
        }

        private static List<(uint Address, byte[] Data)> ParseSRecords(string text)
        {
            var records = new List<(uint, byte[])>();
            foreach (var line in text.Split('\n').Select(l => l.Trim()))
            {
                // Only S1, S2 and S3 data records are used, with 2, 3 or 4 address bytes; other
                // lines are skipped.
                int addressLength = line.StartsWith("S1") ? 2 : line.StartsWith("S2") ? 3 : line.StartsWith("S3") ? 4 : 0;
                if (addressLength == 0)
                {
                    continue;
                }
                // Trimming removes a trailing '\r', so CRLF files parse too.
                byte[] bytes = Convert.FromHexString(line.Substring(2));
                uint address = 0;
                for (int i = 1; i <= addressLength; i++)
                {
                    address = address << 8 | bytes[i];
                }
                // The count byte covers address, data and checksum, so the data length is count
                // minus address length minus 1. For example, S1 count 5 gives 5-2-1 = 2 data
                // bytes. The checksum byte is left out.
                records.Add((address, bytes.Skip(1 + addressLength).Take(bytes[0] - addressLength - 1).ToArray()));
            }
            return records;
        }

        private bool RunJob(string job)
        {
            _out.WriteLine($"{job}:");
            try
            {
                // Only "verify" uses VerifyOnly; every other job, including checksum and erase,
                // sets ProgramOnly.
                var jobProcess = job == "verify" ? JobProgVerifyProcess.VerifyOnly : JobProgVerifyProcess.ProgramOnly;
                var algo = CreateAlgorithm(jobProcess);
                var map = LoadRegions(algo);
                // With an image, only regions holding data take part; without one, the whole
                // chosen map does.
                var enabled = map.Where(r => _image == null || r.HoldsData).ToList();

                // PowerDown sits in the finally block, so it runs after a failed operation too.
                algo.PowerUp.Run();
                try
                {
                    if (job == "program" || job == "verify" || job == "checksum")
                    {
                        // The checksum job uses the driver-test flow, whose RunDriverTest steps
                        // are handled in RunQueue.
                        var type = job == "checksum" ? ExecutionFlowType.DriverTest : ExecutionFlowType.DriverJob;
                        RunQueue(algo, algo.ConstructOperationQueue(type, enabled.Select(r => r.Index).ToArray()), map, jobProcess);
                    }
                    else
                    {
                        // Jobs without a queue run the enabled pre-region operations themselves
                        // before their own operation.
                        RunPreRegionOperations(algo);
                        if (job == "erase")
                        {
                            Run(algo.EraseOperation);
                        }
                        else if (job.StartsWith("read:"))
                        {
                            string directory = job.Substring("read:".Length);
                            Directory.CreateDirectory(directory);
                            // Reads every region of the map, not only the enabled ones, into
                            // DIR/<region name>.bin.
                            foreach (var region in map)
                            {
                                _out.WriteLine($"  Read {region.Region.Name}");
                                File.WriteAllBytes(Path.Combine(directory, region.Region.Name + ".bin"), ReadRegion(region.Region));
                            }
                        }
                        else if (job == "info")
                        {
                            _out.WriteLine(algo.CollectDeviceInfo());
                            _out.WriteLine($"algo_read: {algo.Put("algo_read")}");
                        }
                        else
                        {
                            // Thrown inside the try, so power-down still runs and the job is
                            // reported as failed.
                            throw new InvalidOperationException($"unknown job '{job}'");
                        }
                    }
                }
                finally
                {
                    algo.PowerDown.Run();
                }
            }
            catch (Exception e) when (e is ViperException || e is InvalidOperationException)
            {
                _out.WriteLine($"{job}: FAILED: {e.Message}");
                return false;
            }
            _out.WriteLine($"{job}: OK");
            return true;
        }

        /// <summary>
        /// A fresh algorithm: settings go to its properties, then after Init to its pre-region
        /// operations. The device is inserted as the first algorithm is set up.
        /// </summary>
        private AlgoRh850Rv40F CreateAlgorithm(JobProgVerifyProcess jobProcess)
        {
            var algo = (AlgoRh850Rv40F)Activator.CreateInstance(_algorithmType);
            algo.JobProcessEnum = jobProcess;
            // Every setting is tried on the algorithm's properties before Init. ToList makes that
            // happen now and keeps the ones no property took.
            var afterInit = _settings.Where(setting => !TrySet(algo, setting)).ToList();
            algo.DutId = 0;
            algo.FpgaApi = _device;
            // DutId and FpgaApi must be set before Init.
            algo.Init();
            // A leftover setting goes to the first pre-region operation with a matching property.
            // One that no operation takes stops the job at the first such setting.
            foreach (var setting in afterInit.Where(setting => !algo.PreRegionOperations.Any(op => TrySet(op, setting))))
            {
                throw new InvalidOperationException($"unknown setting '{setting.Key}'");
            }
            // Only the first algorithm's parameters decide the inserted device; later algorithms,
            // even of the other type, reuse it.
            if (!_device.Inserted)
            {
                var parms = algo.Rv40FParms;
                _device.Insert(parms.DeviceType, parms.DeviceName, parms.DeviceAreaSetup, parms.DeviceAreaStartAddress);
            }
            return algo;
        }

        private static bool TrySet(object target, KeyValuePair<string, string> setting)
        {
            // The key matches a public instance property name in any case.
            var property = target.GetType().GetProperty(setting.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || !property.CanWrite)
            {
                // False only means this target does not have the setting; the caller tries other
                // targets.
                return false;
            }
            // Properties typed as System.Enum take their concrete enum type from the
            // ProcessAttributes attribute.
            Type type = property.PropertyType == typeof(Enum)
                ? property.GetCustomAttribute<ProcessAttributesAttribute>().EnumType
                : property.PropertyType;
            // A 0x prefix is removed and also selects hexadecimal parsing for numbers.
            string value = setting.Value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? setting.Value.Substring(2) : setting.Value;
            object converted;
            try
            {
                // byte[] takes hex digits in pairs, enums take a name in any case, and hex numbers
                // are parsed as ulong and then converted. For example, "0x10" into an int gives
                // 16, while "0x1FF" into a byte overflows. Anything else is converted with
                // invariant culture.
                converted = type == typeof(byte[]) ? Convert.FromHexString(value)
                    : type.IsEnum ? Enum.Parse(type, value, true)
                    : value != setting.Value ? Convert.ChangeType(ulong.Parse(value, NumberStyles.HexNumber), type)
                    : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                // Turned into InvalidOperationException so RunJob reports the job as failed.
                throw new InvalidOperationException($"bad value '{setting.Value}' for setting '{setting.Key}'");
            }
            property.SetValue(target, converted);
            return true;
        }

        /// <summary>
        /// The regions of the memory map whose Flash Options region holds data (else the first map),
        /// filled from the image. The regions holding data become the memory ranges, the options
        /// features take their values from the image, and Validate runs.
        /// </summary>
        private List<RegionData> LoadRegions(AlgoRh850Rv40F algo)
        {
            // Maps each region object exposed by a property with MemoryRegion to that attribute's
            // memory map name.
            var mapOfRegion = algo.GetType().GetProperties()
                .Select(p => (Attribute: p.GetCustomAttribute<MemoryRegionAttribute>(), Region: p.GetValue(algo) as MemoryRegionV4))
                .Where(x => x.Attribute != null && x.Region != null)
                .ToDictionary(x => x.Region, x => x.Attribute.MemoryMap);
            // Select with an index gives each region its position in MemoryRegions; GroupBy keeps
            // the maps in first-seen order.
            var maps = algo.MemoryRegions.Select(ToRegionData).GroupBy(r => mapOfRegion[r.Region]).ToList();
            // The first map whose Flash Options region holds image data is chosen, so a loaded
            // options image selects its map.
            var map = (maps.FirstOrDefault(m => m.Any(r => r.Region.Name == "Flash Options" && r.HoldsData)) ?? maps.First()).ToList();

            foreach (var region in map.Where(r => r.HoldsData))
            {
                // One range per region holding data, added in map order.
                algo.MemoryRanges.Add(new MemoryRange(new MemoryStream(region.Data)));
                var features = region.Region.GetType().GetProperties().Where(p => typeof(ImageSpecialFeature).IsAssignableFrom(p.PropertyType));
                foreach (var feature in features.Select(p => (ImageSpecialFeature)p.GetValue(region.Region)))
                {
                    // Each feature takes its bytes from the region data at its offset within the
                    // region. For example, StartByteOffset MemoryMapOffset+0x10 with ByteLength 4
                    // gives region bytes 0x10 to 0x13, padding included.
                    feature.SetValue(region.Data.Skip((int)(feature.StartByteOffset - region.Region.MemoryMapOffset)).Take((int)feature.ByteLength).ToArray());
                }
            }

            var errors = new Collection<DriverValidationError>();
            algo.Validate(ref errors);
            if (errors.Count > 0)
            {
                // All validation messages are joined into one failure for the job.
                throw new InvalidOperationException(string.Join(" ", errors.Select(e => e.Message)));
            }
            return map;
        }

        private RegionData ToRegionData(MemoryRegionV4 region, int index)
        {
            var data = new RegionData
            {
                Index = index,
                Region = region,
                Data = Enumerable.Repeat(region.Pad, (int)(region.NumberOfSlices * region.SliceSize)).ToArray(),
                SliceHasData = new bool[region.NumberOfSlices],
            };
            // The region covers image addresses start up to, but not including, end.
            long start = region.MemoryMapOffset;
            long end = start + data.Data.Length;
            foreach (var (address, bytes) in _image ?? new List<(uint, byte[])>())
            {
                // Only the overlap of each record with the region is copied. For example, region
                // 0x1000 to 0x1400 with 0x100-byte slices and a 0x20-byte record at 0x0FF0 copies
                // record bytes 0x10 to 0x1F to region offsets 0 to 0x0F and marks slice 0. Records
                // with no overlap skip the loop.
                long from = Math.Max(start, address);
                long to = Math.Min(end, address + bytes.Length);
                for (long a = from; a < to; a++)
                {
                    // A later record overwrites an earlier one at the same address.
                    data.Data[a - start] = bytes[a - address];
                    data.SliceHasData[(a - start) / region.SliceSize] = true;
                }
            }
            return data;
        }

        private void RunQueue(AlgoRh850Rv40F algo, Queue<DriverOperation> queue, List<RegionData> map, JobProgVerifyProcess jobProcess)
        {
            foreach (var step in queue)
            {
                // A step without regions gets an empty list; indexes are looked up in the chosen
                // map.
                var regions = (step.Regions ?? Array.Empty<int>()).Select(i => map.First(r => r.Index == i)).ToList();
                switch (step.Type)
                {
                    case DriverOperationType.RunOperationInImplicitRunspace:
                    case DriverOperationType.RunOperationInGroupRunspace:
                        Run((IRun)step.Operation);
                        break;
                    case DriverOperationType.RunBlankCheckImplicitRunspace:
                        // Regions flagged IsDataAlgoBound are not blank-checked.
                        foreach (var region in regions.Where(r => !IsDataAlgoBound(r.Region)))
                        {
                            _out.WriteLine($"  Blank check {region.Region.Name}");
                            byte[] content = ReadRegion(region.Region);
                            int used = Array.FindIndex(content, b => b != 0xFF);
                            if (used >= 0)
                            {
                                // The reported address is absolute. For example, MemoryMapOffset
                                // 0x1000 and first used byte 0x20 give 0x1020.
                                throw new InvalidOperationException($"Blank check failed: {region.Region.Name} is not blank at 0x{region.Region.MemoryMapOffset + used:X}.");
                            }
                        }
                        break;
                    case DriverOperationType.RunJobProcessImplicitRunspace:
                        foreach (var region in regions)
                        {
                            // ProgramOnly runs only Program and VerifyOnly only Verify; any other
                            // process runs Program and then Verify on the same region.
                            if (jobProcess != JobProgVerifyProcess.VerifyOnly)
                            {
                                WriteRanges(region, "Program");
                            }
                            if (jobProcess != JobProgVerifyProcess.ProgramOnly)
                            {
                                WriteRanges(region, "Verify");
                            }
                        }
                        break;
                    case DriverOperationType.RunDriverTest:
                        foreach (var region in regions)
                        {
                            // Same seed and byte routine as RPI checksum validation, run over the
                            // whole region as read back.
                            uint crc = ReadRegion(region.Region).Aggregate(0xFFFFFFFF, (c, b) => Rh850Rv40FHelper.UpdateCrc(c, (char)b));
                            _out.WriteLine($"  Checksum {region.Region.Name}: CRC-32 0x{crc:X8}");
                        }
                        break;
                }
            }
        }

        private void RunPreRegionOperations(AlgoRh850Rv40F algo)
        {
            // Disabled operations are skipped; the rest run in list order.
            foreach (var operation in algo.PreRegionOperations.Where(op => op.Enabled))
            {
                Run(operation);
            }
        }

        private void Run(IRun operation)
        {
            _out.WriteLine($"  {operation.Name}");
            operation.Run();
        }

        private static bool IsDataAlgoBound(MemoryRegionV4 region)
        {
            // Only the exact string "true" counts.
            return region.Features.TryGetValue("IsDataAlgoBound", out var bound) && bound == "true";
        }

        /// <summary>Slices a transfer may hold: MaxDmaTransferSize where the region has one, else all.</summary>
        private static long MaxSlicesPerTransfer(MemoryRegionV4 region)
        {
            // For example, MaxDmaTransferSize 4096 with 1024-byte slices gives 4. A size below one
            // slice gives 0, raised to 1.
            return region.Features.TryGetValue("MaxDmaTransferSize", out var size)
                ? Math.Max(1, long.Parse(size, CultureInfo.InvariantCulture) / region.SliceSize)
                : region.NumberOfSlices;
        }

        /// <summary>
        /// Runs the region's Program or Verify operation over each range of slices holding data, in
        /// transfers of at most MaxDmaTransferSize, sending the DMA data where the region has one.
        /// Slice offsets count from address 0.
        /// </summary>
        private void WriteRanges(RegionData region, string operationName)
        {
            // The first data-consuming operation with that exact name; if there is none, First
            // throws and the job fails.
            var operation = region.Region.Operations.OfType<IConsumeDataV3>().First(o => o.Name == operationName);
            // Converts the region's start address into a slice number. For example, offset 0x10000
            // with 0x100-byte slices gives 0x100.
            long baseSlice = region.Region.MemoryMapOffset / region.Region.SliceSize;
            long maxSlices = MaxSlicesPerTransfer(region.Region);
            bool dma = region.Region.Features.ContainsKey("MaxDmaTransferSize");
            _out.WriteLine($"  {operationName} {region.Region.Name}");

            // Each run of consecutive slices holding data becomes one range. For example, flags F
            // T T T F T give ranges 1 to 3 and 5 to 5.
            for (long first = 0; first < region.SliceHasData.Length; first++)
            {
                if (!region.SliceHasData[first])
                {
                    continue;
                }
                long last = first;
                while (last + 1 < region.SliceHasData.Length && region.SliceHasData[last + 1])
                {
                    last++;
                }

                operation.BeginRange(region.Region, baseSlice + first);
                // A range is sent in chunks of at most maxSlices. For example, range 1 to 3 with
                // maxSlices 2 gives chunks starting at 1 (2 slices) and 3 (1 slice).
                for (long chunk = first; chunk <= last; chunk += maxSlices)
                {
                    long count = Math.Min(maxSlices, last - chunk + 1);
                    var slice = new MultiSlice
                    {
                        SliceOffset = baseSlice + chunk,
                        NumberOfSlices = count,
                        Data = region.Data.Skip((int)(chunk * region.Region.SliceSize)).Take((int)(count * region.Region.SliceSize)).ToArray(),
                    };
                    operation.BeginWrite(slice);
                    if (dma)
                    {
                        // The DMA data reaches the device between BeginWrite and EndWrite.
                        _device.StartWriteDmaTransfer(slice.Data, slice.Data.Length);
                    }
                    operation.EndWrite(slice);
                }
                operation.EndRange(null);
                // The loop's increment then moves past the range just written.
                first = last;
            }
        }

        /// <summary>The region as the Read operation gives it; slice offsets count from the region start.</summary>
        private static byte[] ReadRegion(MemoryRegionV4 region)
        {
            var operation = region.Operations.OfType<IProduceDataV3>().First();
            // The buffer covers the whole region, slice by slice.
            var content = new byte[region.NumberOfSlices * region.SliceSize];
            long maxSlices = MaxSlicesPerTransfer(region);
            operation.BeginRange(region, 0);
            for (long chunk = 0; chunk < region.NumberOfSlices; chunk += maxSlices)
            {
                long count = Math.Min(maxSlices, region.NumberOfSlices - chunk);
                var slice = new MultiSlice
                {
                    SliceOffset = chunk,
                    NumberOfSlices = count,
                    Data = Enumerable.Repeat(region.Pad, (int)(count * region.SliceSize)).ToArray(),
                };
                operation.Read(slice);
                // Each chunk is copied to its place in the region buffer, at chunk*SliceSize.
                slice.Data.CopyTo(content, chunk * region.SliceSize);
            }
            operation.EndRange(null);
            return content;
        }
    }
}
