// Stand-in for the host program's base library (AlgoBase): the metadata types and attributes that
// an algorithm declares. Only the members the algorithm and the example host use are here.
using System;

namespace AlgoBase
{
    [Flags]
    public enum ConfigurationAccess
    {
        ReadOnly = 1,
        ReadWrite = 2,
        Visible = 4,
        Enabled = 8,
        Generic = 16,
        Operation = 32,
        Access = ReadWrite | Visible,
        ReadWriteVisible = ReadWrite | Visible,
        ReadWriteEnabled = ReadWrite | Enabled,
        AllAccess = ReadWrite | Visible | Enabled,
    }

    public enum ConfigurationPresentation
    {
        Default,
        ReadOnly,
        HexByteArray,
        HexArray,
        HexString,
        Hexadecimal,
        Binary,
        FixedByte,
        DoNotConfigureInGui,
    }

    /// <summary>Marks a property that the host shows as a setting.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string displayName, ConfigurationAccess access, string description = "",
            ConfigurationPresentation presentation = ConfigurationPresentation.Default, string category = "")
        {
        }
    }

    /// <summary>Marks an Enum-typed job setting with the enum type its values come from.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ProcessAttributesAttribute : Attribute
    {
        public ProcessAttributesAttribute(string displayName, string description, Type enumType)
        {
            EnumType = enumType;
        }

        public Type EnumType { get; }
    }

    /// <summary>Names the memory map that a region property belongs to.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string memoryMap)
        {
            MemoryMap = memoryMap;
        }

        public string MemoryMap { get; }
    }

    public enum DriverFamilyFlag { Production }

    public enum DriverReleaseStatus { Alpha, Preliminary, Released }

    public enum ManufacturerList { Renesas }

    public enum VoltageLevels { AlgoDefaults, Voltage3V3, Dual }

    public class AlgoVersioning
    {
        public AlgoVersioning(string designVersion, string algoVersion = "")
        {
        }
    }

    public class AlgoPerformance
    {
    }
}
