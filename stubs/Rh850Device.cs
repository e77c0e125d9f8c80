// Stand-in for the programmer's FPGA board, the MicroBlaze running the RH850 serial design on it, and
// the RH850 RV40F MCU in its socket (none of them can be had here). It keeps what is written to it and
// answers from that state: flash areas built from the device's area setups, option bytes, security
// settings and the ICU-S mode. Pins and the MicroBlaze byte code have no behaviour of their own here.
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoPhy;

namespace DeviceStandIn
{
    public class Rh850Device : IAlgoFpgaApi
    {
        // MicroBlaze memory (8 KB) and its registers, as the serial design's firmware lays them out.
        private const uint MB_STATUS_WORD = 0x1FFC;
        private const uint MB_COMMAND_WORD = 0x1FF8;
        private const uint MB_DATA_LENGTH = 0x1FF4;
        private const uint MB_ADDRESS = 0x1FF0;
        private const uint MB_DATA = 0x1FEC;
        private const uint MB_DEV_CMD = 0x1FE8;
        private const uint MB_PARAM_A = 0x1FE4;
        private const uint MB_PARAM_B = 0x1FE0;
        private const uint MB_EXPECTED_CRC32 = 0x1FCC;
        private const uint MB_RES = 0x1FC8;
        private const uint MB_STS = 0x1FC4;
        private const uint HS_CODE1 = 0x120055AA;
        private const uint HS_CODE2 = 0x6700AA55;

        private const uint STATUS_BUSY = 0x00000001;
        private const uint STATUS_HSL_TIMEOUT_ERROR = 0xE1000000;
        private const uint STATUS_UNKNOWN_CMD_ERROR = 0xDEADC0DE;
        private const uint ERROR_STATUS_PKT_STS = 0x00810400;

        // MicroBlaze commands
        private const uint GET_DEBUG_LOG = 0x0F;
        private const uint DEVICE_INIT = 0x10;
        private const uint WRITE_FLASH_DMA = 0x11;
        private const uint READ_FLASH_DMA = 0x12;
        private const uint EXTENDED_READ_FLASH_DMA = 0x13;
        private const uint EXTENDED_VERIFY_FLASH_DMA = 0x14;
        private const uint VERIFY_FLASH_DMA = 0x15;
        private const uint WRITE_FLASH = 0x21;
        private const uint READ_FLASH = 0x22;
        private const uint EXTENDED_READ_FLASH = 0x23;
        private const uint EXTENDED_VERIFY_FLASH = 0x24;
        private const uint VERIFY_FLASH = 0x25;
        private const uint ERASE_ICU_S_REGION = 0x30;
        private const uint EXECUTE_COMMAND = 0x40;
        private const uint CALC_CRC_DMA = 0x50;

        // RH850 device commands
        private const uint INQUIRY_CMD = 0x00;
        private const uint ERASE_CMD = 0x12;
        private const uint PROGRAM_CMD = 0x13;
        private const uint VERIFY_CMD = 0x16;
        private const uint CRC_CMD = 0x18;
        private const uint CONFIG_CLEAR_CMD = 0x1C;
        private const uint PROTECTION_SET_CMD = 0x20;
        private const uint PROTECTION_GET_CMD = 0x21;
        private const uint LOCKBIT_SET_CMD = 0x22;
        private const uint LOCKBIT_GET_CMD = 0x23;
        private const uint OPTION_SET_CMD = 0x26;
        private const uint OPTION_GET_CMD = 0x27;
        private const uint ID_AUTH_SET_CMD = 0x28;
        private const uint SP_DISABLE_CMD = 0x29;
        private const uint IDCODE_SET_CMD = 0x2A;
        private const uint IDCODE_GET_CMD = 0x2B;
        private const uint ID_AUTH_MODE_GET_CMD = 0x2C;
        private const uint OTP_SET_CMD = 0x2D;
        private const uint OTP_GET_CMD = 0x2E;
        private const uint ID_AUTH_CHECK_CMD = 0x30;
        private const uint FREQUENCY_SET_CMD = 0x32;
        private const uint DEVICE_TYPE_GET_CMD = 0x38;
        private const uint SIGNATURE_GET_CMD = 0x3A;
        private const uint ICU_S_OPTION_SET_CMD = 0x6E;
        private const uint ICU_S_VALIDATE_CMD = 0x70;
        private const uint ICU_S_MODE_CHECK_CMD = 0x71;
        private const uint EXTENDED_OPTION2_SET_CMD = 0x74;
        private const uint EXTENDED_OPTION1_SET_CMD = 0x75;
        private const uint FLASH_ID_CHECK_CMD = 0x78;
        private const uint CONFIG_WRITE_CMD = 0x79;
        private const uint CONFIG_VERIFY_CMD = 0x7A;

        // RH850 device error codes
        private const byte UNSUPPORTED_CMD_ERROR = 0xC0;
        private const byte FLOW_ERROR = 0xC3;
        private const byte ADDRESS_ERROR = 0xD0;
        private const byte SER_PROG_ID_ERROR = 0xDB;
        private const byte VERIFY_ERROR = 0xE3;

        // Oscillator and CPU clock ranges the MCU reports with its type (Hz).
        private const uint OSC_MAX = 24000000, OSC_MIN = 8000000, CPU_MAX = 240000000, CPU_MIN = 8000000;

        private class Area
        {
            public byte Kind;
            public uint Start;
            public uint BlockSize;
            public byte[] Data;
        }

        private readonly uint[] _memory = new uint[0x2000 / 4];
        private readonly List<Area> _areas = new List<Area>();
        private byte[] _deviceType;
        private byte[] _signature;

        private bool _vccUp;
        private bool _vioUp;
        private uint _sckFrequency;
        private uint _pendingDmaCommand;
        private byte[] _dmaData;
        private int _dmaReceived;

        private readonly byte[] _optionBytes = Blank(64);
        private readonly byte[] _lockBits = Blank(98);
        private readonly byte[] _otp = Blank(98);
        private readonly byte[] _idCode = Blank(96);
        private byte _protectionByte = 0xFF;
        private byte[] _idAuthCode;
        private readonly Dictionary<uint, byte[]> _securityBits = new Dictionary<uint, byte[]>();
        private readonly Dictionary<uint, byte[]> _acceptedSettings = new Dictionary<uint, byte[]>();
        private bool _serialProgrammingDisabled;
        private byte _icuSlaveMode = 0xFF;

        public bool Inserted => _deviceType != null;

        /// <summary>
        /// Puts the MCU in the socket: its 8 type bytes, 16 name bytes, and per area the 7-byte setup
        /// (kind, block size, block count) and start address. Code flash, user boot and data flash
        /// areas start erased.
        /// </summary>
        public void Insert(byte[] deviceType, byte[] deviceName, byte[][] areaSetups, long[] areaStartAddresses)
        {
            _deviceType = deviceType.Take(8).ToArray();
            _signature = deviceName.Take(16).Concat(areaSetups.SelectMany(s => s.Take(7))).ToArray();
            for (int i = 0; i < areaSetups.Length; i++)
            {
                byte kind = areaSetups[i][0];
                uint blockSize = BigEndian(areaSetups[i], 1);
                uint size = blockSize * (uint)(areaSetups[i][5] << 8 | areaSetups[i][6]);
                if (kind != 0x01 && size != 0)
                {
                    _areas.Add(new Area { Kind = kind, Start = (uint)areaStartAddresses[i], BlockSize = blockSize, Data = Blank(size) });
                }
            }
        }

        #region IAlgoFpgaApi

        /// <summary>
        /// The byte code is ignored and the status word is set straight to the first handshake
        /// code, whereas the board puts the byte code into the MicroBlaze's memory.
        /// </summary>
        public void MBLoadByteCode(byte[] byteCode)
        {
            _memory[MB_STATUS_WORD / 4] = HS_CODE1;
        }

        public uint MBReadMemory(uint address, bool synchronized = true)
        {
            return _memory[(address & 0x1FFF) / 4];
        }

        public void MBWriteMemory(uint value, uint address, bool synchronized = true)
        {
            _memory[(address & 0x1FFF) / 4] = value;
            if (address == MB_COMMAND_WORD && value != 0)
            {
                _memory[MB_COMMAND_WORD / 4] = 0;
                RunMicroBlazeCommand(value);
            }
        }

        public void MBControl(MBControlE control, bool value)
        {
        }

        public void SetPin(string pin, bool level)
        {
        }

        /// <summary>
        /// Only a flag is kept here, set when the voltage is above zero and checked by DEVICE_INIT,
        /// whereas the board switches on the supply at the given voltage.
        /// </summary>
        public void VccPowerUp(float voltage) => _vccUp = voltage > 0;

        /// <summary>
        /// As with VCC, only a flag is recorded, and the I/O supply itself is not driven as it is
        /// on the board.
        /// </summary>
        public void VioPowerUp(float voltage) => _vioUp = voltage > 0;

        public void VccPowerDown() => _vccUp = false;

        public void VioPowerDown() => _vioUp = false;

        /// <summary>Data the host sends to the pending DMA command; it runs once all has arrived.</summary>
        public void StartWriteDmaTransfer(byte[] data, int length)
        {
            if (_dmaData == null)
            {
                return;
            }
            int count = Math.Min(length, _dmaData.Length - _dmaReceived);
            Array.Copy(data, 0, _dmaData, _dmaReceived, count);
            _dmaReceived += count;
            if (_dmaReceived < _dmaData.Length)
            {
                return;
            }

            uint address = Register(MB_PARAM_A);
            uint command = _pendingDmaCommand;
            byte[] received = _dmaData;
            _dmaData = null;
            if (command == CALC_CRC_DMA)
            {
                _memory[MB_EXPECTED_CRC32 / 4] = Crc32(Register(MB_EXPECTED_CRC32), received);
                Done();
            }
            else if (command == WRITE_FLASH_DMA)
            {
                Finish(Register(MB_DEV_CMD), ProgramOrVerify(Register(MB_DEV_CMD), address, received));
            }
            else
            {
                Finish(Register(MB_DEV_CMD), Compare(address, received));
            }
        }

        /// <summary>The pending DMA read fills the host's buffer from the device.</summary>
        public void StartReadDmaTransfer(byte[] data, int length)
        {
            if (_pendingDmaCommand != READ_FLASH_DMA && _pendingDmaCommand != EXTENDED_READ_FLASH_DMA)
            {
                return;
            }
            _pendingDmaCommand = 0;
            Area area = Find(Register(MB_PARAM_A), (uint)length);
            if (area != null)
            {
                Array.Copy(area.Data, Register(MB_PARAM_A) - area.Start, data, 0, length);
            }
            Finish(Register(MB_DEV_CMD), area == null ? ADDRESS_ERROR : (byte)0);
        }

        #endregion

        private void RunMicroBlazeCommand(uint command)
        {
            uint length = Register(MB_DATA_LENGTH);
            uint address = Register(MB_PARAM_A);
            uint deviceCommand = Register(MB_DEV_CMD);
            switch (command)
            {
                case GET_DEBUG_LOG:
                    _memory[MB_STATUS_WORD / 4] = HS_CODE2;
                    break;
                case DEVICE_INIT:
                    if (!_vccUp || !_vioUp)
                    {
                        _memory[MB_STATUS_WORD / 4] = STATUS_HSL_TIMEOUT_ERROR;
                        break;
                    }
                    _sckFrequency = address;
                    _memory[MB_DATA / 4] = Inserted && !_serialProgrammingDisabled ? 0xC1u : 0x00u;
                    Done();
                    break;
                case WRITE_FLASH_DMA:
                case VERIFY_FLASH_DMA:
                case EXTENDED_VERIFY_FLASH_DMA:
                case CALC_CRC_DMA:
                    _pendingDmaCommand = command;
                    _dmaData = new byte[length];
                    _dmaReceived = 0;
                    _memory[MB_STATUS_WORD / 4] = STATUS_BUSY;
                    break;
                case READ_FLASH_DMA:
                case EXTENDED_READ_FLASH_DMA:
                    _pendingDmaCommand = command;
                    _memory[MB_STATUS_WORD / 4] = STATUS_BUSY;
                    break;
                case WRITE_FLASH:
                    Finish(deviceCommand, ProgramOrVerify(deviceCommand, address, ReadMemory(Register(MB_ADDRESS), Register(MB_PARAM_B) - address + 1)));
                    break;
                case VERIFY_FLASH:
                case EXTENDED_VERIFY_FLASH:
                    Finish(deviceCommand, Compare(address, ReadMemory(Register(MB_ADDRESS), length)));
                    break;
                case READ_FLASH:
                case EXTENDED_READ_FLASH:
                    Area area = Find(address, length);
                    if (area != null)
                    {
                        WriteMemory(Register(MB_ADDRESS), area.Data.Skip((int)(address - area.Start)).Take((int)length).ToArray(), length);
                    }
                    Finish(deviceCommand, area == null ? ADDRESS_ERROR : (byte)0);
                    break;
                case ERASE_ICU_S_REGION:
                    Area dataFlash = _areas.First(a => a.Kind == 0x03);
                    Array.Fill(dataFlash.Data, (byte)0xFF, dataFlash.Data.Length - (int)address, (int)address);
                    _icuSlaveMode = 0xFF;
                    Done();
                    break;
                case EXECUTE_COMMAND:
                    ExecuteDeviceCommand(deviceCommand, ReadMemory(address, Register(MB_PARAM_B)), length);
                    break;
                default:
                    _memory[MB_STATUS_WORD / 4] = STATUS_UNKNOWN_CMD_ERROR;
                    break;
            }
        }

        /// <summary>A device command with its parameter bytes; the reply goes to the data buffer.</summary>
        private void ExecuteDeviceCommand(uint command, byte[] prm, uint dataCount)
        {
            byte[] reply = null;
            byte error = 0;
            switch (command)
            {
                case INQUIRY_CMD:
                    break;
                case ERASE_CMD:
                    {
                        uint address = BigEndian(prm, 0);
                        Area area = Find(address, 1);
                        if (area == null)
                        {
                            error = ADDRESS_ERROR;
                            break;
                        }
                        int offset = (int)(address - area.Start);
                        Array.Fill(area.Data, (byte)0xFF, offset, (int)Math.Min(area.BlockSize, (uint)(area.Data.Length - offset)));
                        break;
                    }
                case CRC_CMD:
                    {
                        uint start = BigEndian(prm, 0);
                        uint length = BigEndian(prm, 4) - start + 1;
                        Area area = Find(start, length);
                        if (area == null)
                        {
                            error = ADDRESS_ERROR;
                            break;
                        }
                        reply = ToBigEndian(Crc32(0xFFFFFFFF, area.Data.Skip((int)(start - area.Start)).Take((int)length).ToArray()));
                        break;
                    }
                case CONFIG_CLEAR_CMD:
                    Array.Fill(_optionBytes, (byte)0xFF);
                    Array.Fill(_lockBits, (byte)0xFF);
                    Array.Fill(_idCode, (byte)0xFF);
                    _protectionByte = 0xFF;
                    _idAuthCode = null;
                    _securityBits.Clear();
                    break;
                case PROTECTION_SET_CMD:
                    _protectionByte = prm[0];
                    break;
                case PROTECTION_GET_CMD:
                    reply = new[] { _protectionByte };
                    break;
                case LOCKBIT_SET_CMD:
                    prm.CopyTo(_lockBits, 0);
                    break;
                case LOCKBIT_GET_CMD:
                    reply = _lockBits;
                    break;
                case OTP_SET_CMD:
                    prm.CopyTo(_otp, 0);
                    break;
                case OTP_GET_CMD:
                    reply = _otp;
                    break;
                case OPTION_SET_CMD:
                    // 32 bytes from the start, or a block index followed by a 16-byte block.
                    if (prm.Length == 17)
                    {
                        Array.Copy(prm, 1, _optionBytes, prm[0] * 16, 16);
                    }
                    else
                    {
                        prm.CopyTo(_optionBytes, 0);
                    }
                    break;
                case OPTION_GET_CMD:
                    reply = prm.Length == 1 ? _optionBytes.Skip(prm[0] * 16).Take(16).ToArray() : _optionBytes;
                    break;
                case IDCODE_SET_CMD:
                    prm.CopyTo(_idCode, 0);
                    break;
                case IDCODE_GET_CMD:
                    reply = _idCode;
                    break;
                case ID_AUTH_SET_CMD:
                    _idAuthCode = prm;
                    break;
                case ID_AUTH_MODE_GET_CMD:
                    reply = new[] { _idAuthCode != null ? (byte)0x00 : (byte)0xFF };
                    break;
                case ID_AUTH_CHECK_CMD:
                    // The whole ID code must match: the 16 bytes set on the F1x, the first 32 of the 96 on the P1x-C.
                    if (_idAuthCode != null && !prm.SequenceEqual(_idAuthCode.Take(32)))
                    {
                        error = SER_PROG_ID_ERROR;
                    }
                    break;
                case SP_DISABLE_CMD:
                    _serialProgrammingDisabled = true;
                    break;
                case FREQUENCY_SET_CMD:
                    reply = ToBigEndian(BigEndian(prm, 4)).Concat(ToBigEndian(_sckFrequency)).ToArray();
                    break;
                case DEVICE_TYPE_GET_CMD:
                    reply = _deviceType.Concat(new[] { OSC_MAX, OSC_MIN, CPU_MAX, CPU_MIN }.SelectMany(ToBigEndian)).ToArray();
                    break;
                case SIGNATURE_GET_CMD:
                    reply = _signature;
                    break;
                case ICU_S_VALIDATE_CMD:
                    _icuSlaveMode = 0x00;
                    break;
                case ICU_S_MODE_CHECK_CMD:
                    if (prm[0] != _icuSlaveMode)
                    {
                        error = FLOW_ERROR;
                    }
                    break;
                case ICU_S_OPTION_SET_CMD:
                case EXTENDED_OPTION1_SET_CMD:
                case EXTENDED_OPTION2_SET_CMD:
                case FLASH_ID_CHECK_CMD:
                    _acceptedSettings[command] = prm;
                    break;
                case CONFIG_WRITE_CMD:
                    _securityBits[BigEndian(prm, 0)] = prm.Skip(4).Take(16).ToArray();
                    break;
                case CONFIG_VERIFY_CMD:
                    byte[] kept = _securityBits.TryGetValue(BigEndian(prm, 0), out var bits) ? bits : Blank(16);
                    if (!kept.SequenceEqual(prm.Skip(4).Take(16)))
                    {
                        error = VERIFY_ERROR;
                    }
                    break;
                default:
                    error = UNSUPPORTED_CMD_ERROR;
                    break;
            }

            if (error == 0 && reply != null)
            {
                WriteMemory(Register(MB_ADDRESS), reply, dataCount);
            }
            Finish(command, error);
        }

        private byte ProgramOrVerify(uint command, uint address, byte[] data)
        {
            if (command == VERIFY_CMD)
            {
                return Compare(address, data);
            }
            if (command != PROGRAM_CMD)
            {
                return UNSUPPORTED_CMD_ERROR;
            }
            Area area = Find(address, (uint)data.Length);
            if (area == null)
            {
                return ADDRESS_ERROR;
            }
            for (int i = 0; i < data.Length; i++)
            {
                area.Data[address - area.Start + i] &= data[i];
            }
            return 0;
        }

        private byte Compare(uint address, byte[] data)
        {
            Area area = Find(address, (uint)data.Length);
            if (area == null)
            {
                return ADDRESS_ERROR;
            }
            return area.Data.Skip((int)(address - area.Start)).Take(data.Length).SequenceEqual(data) ? (byte)0 : VERIFY_ERROR;
        }

        private Area Find(uint address, uint length)
        {
            return _areas.FirstOrDefault(a => address >= a.Start && (ulong)address + length <= a.Start + (ulong)a.Data.Length);
        }

        private void Finish(uint command, byte error)
        {
            if (error == 0)
            {
                Done();
                return;
            }
            _memory[MB_RES / 4] = 0x80 | command;
            _memory[MB_STS / 4] = error;
            _memory[MB_STATUS_WORD / 4] = ERROR_STATUS_PKT_STS;
        }

        private void Done()
        {
            _memory[MB_STATUS_WORD / 4] = 0;
        }

        private uint Register(uint address) => _memory[address / 4];

        private byte[] ReadMemory(uint address, uint count)
        {
            var bytes = new byte[count];
            for (uint i = 0; i < count; i++)
            {
                bytes[i] = (byte)(_memory[((address + i) & 0x1FFF) / 4] >> (int)(((address + i) % 4) * 8));
            }
            return bytes;
        }

        private void WriteMemory(uint address, byte[] data, uint count)
        {
            for (uint i = 0; i < count && i < data.Length; i++)
            {
                uint word = ((address + i) & 0x1FFF) / 4;
                int shift = (int)(((address + i) % 4) * 8);
                _memory[word] = (_memory[word] & ~(0xFFu << shift)) | (uint)data[i] << shift;
            }
        }

        /// <summary>CRC-32/MPEG-2 continued over the data.</summary>
        private static uint Crc32(uint crc, byte[] data)
        {
            foreach (byte b in data)
            {
                crc ^= (uint)b << 24;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
                }
            }
            return crc;
        }

        private static uint BigEndian(byte[] data, int offset)
        {
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }

        private static byte[] ToBigEndian(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static byte[] Blank(uint size)
        {
            return Enumerable.Repeat((byte)0xFF, (int)size).ToArray();
        }
    }
}
