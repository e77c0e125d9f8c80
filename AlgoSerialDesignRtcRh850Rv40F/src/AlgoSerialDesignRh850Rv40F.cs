using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using System;
using System.Threading;
using ViperExceptions;

namespace AlgoSerialDesignRtcRh850Rv40F
{
	/// <summary/>
	public class AlgoSerialDesignRh850Rv40F : IMicroBlaze
	{

		/// <summary>
		/// MicroBlaze data buffer start address
		/// </summary>
		public const uint MB_DATA_BUFFER_START_ADDRESS = 0x00000020;
		/// <summary>
		/// MicroBlaze data buffer start address to write command parameters A .. D
		/// </summary>
		public const uint MB_DATA_BUFFER_CMD_PRM_OFFSET = 0x00000100;
		/// <summary>
		/// MicroBlaze data buffer declared size
		/// </summary>
		public const uint MB_DATA_BUFFER_MAX_SIZE_1KB = 0x00000400;

		/// <summary>
		/// Timeout for DMA operation
		/// </summary>
		public const uint TIMEOUT_DMA_OPERATION = 10000;
		/// <summary>
		/// Timeout value of 100 ms
		/// </summary>
		public const uint TIMEOUT_100_MSEC = 100;
		/// <summary>
		/// Timeout value of 1 s
		/// </summary>
		public const uint TIMEOUT_1_SEC = 1000;
		/// <summary>
		/// Timeout value of 2 s
		/// </summary>
		public const uint TIMEOUT_2_SEC = 2000;
		/// <summary>
		/// Timeout value of 5 s
		/// </summary>
		public const uint TIMEOUT_5_SEC = 5000;
		/// <summary>
		/// Timeout value of 10 s
		/// </summary>
		public const uint TIMEOUT_10_SEC = 10000;
		/// <summary>
		/// Timeout value of 15 s
		/// </summary>
		public const uint TIMEOUT_15_SEC = 15000;

		/// <summary>
		/// Timeout in ms for erase operation in 70 s 
		/// </summary>
		public const uint TIMEOUT_ERASE_OPERATION = 70000;

		private readonly IAlgoFpgaApi _api;

		/// <summary>
		/// Class logger
		/// </summary>
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		/// <summary>
		/// Microblaze Registers
		/// </summary>
		public class MbRegister
		{
			/// <summary>
			/// Microblaze aboard LED status word register. 
			/// </summary>
			public const uint MB_STATUS_WORD = 0x00001ffc;
			/// <summary>
			/// Microblaze command word register. 
			/// </summary>
			public const uint MB_COMMAND_WORD = 0x00001ff8;
			/// <summary>
			/// Microblaze read/write length register. 
			/// </summary>
			public const uint MB_DATA_LENGTH = 0x00001ff4;
			/// <summary>
			/// Microblaze read/write address register. 
			/// </summary>
			public const uint MB_ADDRESS = 0x00001ff0;
			/// <summary>
			/// Microblaze read/write data register. 
			/// </summary>
			public const uint MB_DATA = 0x00001fec;
			/// <summary>
			/// Microblaze device command register
			/// Contains a device specific command obtained from device datasheet.
			/// </summary>
			public const uint MB_DEV_CMD = 0x00001fe8;
			/// <summary>
			/// Microblaze command parameter PRM_A.
			/// </summary>
			public const uint MB_PARAM_A = 0x00001fe4;
			/// <summary>
			/// Microblaze command parameter PRM_B.
			/// </summary>
			public const uint MB_PARAM_B = 0x00001fe0;
			/// <summary>
			/// Microblaze command parameter PRM_C.
			/// </summary>
			public const uint MB_PARAM_C = 0x00001fdc;
			/// <summary>
			/// Microblaze command parameter PRM_D.
			/// </summary>
			public const uint MB_PARAM_D = 0x00001fd8;
			/// <summary>
			/// Microblaze internal command timeout in ms
			/// </summary>
			public const uint MB_TIMEOUT = 0x00001fd4;
			/// <summary>
			/// Microblaze blank area size register
			/// </summary>
			public const uint MB_BLANK_AREA_SIZE = 0x00001fd0;
			/// <summary>
			/// Microblaze expected CRC32 register
			/// </summary>
			public const uint MB_EXPECTED_CRC32 = 0x00001fcc;
			/// <summary>
			/// Microblaze command execution response value
			/// </summary>
			public const uint MB_RES = 0x00001fc8;
			/// <summary>
			/// Microblaze command execution last status code corresponding to command that caused the error mentioned in MB_RES register
			/// </summary>
			public const uint MB_STS = 0x00001fc4;
			/// <summary>
			/// Register value for hardware lock code 1 
			/// </summary> 
			public const uint HS_CODE1 = 0x120055AA;
			/// <summary>
			/// Register value for hardware lock code 2 
			/// </summary> 
			public const uint HS_CODE2 = 0x6700AA55;
		}

		/// <summary>
		/// Microblaze aboard management command codes
		/// </summary>
		private class MbCommands
		{
			/// <summary>
			/// This command fetches debug log messages.
			/// </summary>
			public const uint GET_DEBUG_LOG = 0x0000000F;
			/// <summary>
			/// This command handles device initialization and boot up.
			/// </summary>
			public const uint DEVICE_INIT = 0x00000010;
			/// <summary>
			/// This command sends device flash program and verify commands using DMA engine.
			/// </summary>
			public const uint WRITE_FLASH_DMA = 0x00000011;
			/// <summary>
			/// This command sends a device read command using DMA engine.
			/// </summary>
			public const uint READ_FLASH_DMA = 0x00000012;
			/// <summary>
			/// This command sends a device extended read command using DMA engine.
			/// </summary>
			public const uint EXTENDED_READ_FLASH_DMA = 0x00000013;
			/// <summary>
			/// This command sends a device extended verify command using DMA engine.
			/// </summary>
			public const uint EXTENDED_VERIFY_FLASH_DMA = 0x00000014;
			/// <summary>
			/// This command sends a device verify command using DMA engine.
			/// </summary>
			public const uint VERIFY_FLASH_DMA = 0x00000015;
			/// <summary>
			/// This command sends a device flash programming command.
			/// </summary>
			public const uint WRITE_FLASH = 0x00000021;
			/// <summary>
			/// This command sends a device read command
			/// </summary>
			public const uint READ_FLASH = 0x00000022;
			/// <summary>
			/// This command sends a device extended read command
			/// </summary>
			public const uint EXTENDED_READ_FLASH = 0x00000023;
			/// <summary>
			/// This command sends a device extended verify command
			/// </summary>
			public const uint EXTENDED_VERIFY_FLASH = 0x00000024;
			/// <summary>
			/// This command sends a device flash verify command.
			/// </summary>
			public const uint VERIFY_FLASH = 0x00000025;
			/// <summary>
			/// This command handles a device command for erase the selected area without overwrite.
			/// </summary>
			public const uint ERASE_ICU_S_REGION = 0x00000030;
			/// <summary>
			/// This command is used to execute a specific device command and receive the returning information from the command in data buffer, MB_RES and MB_STS registers.
			/// </summary>
			public const uint EXECUTE_COMMAND = 0x00000040;
			/// <summary>
			/// This command is used to get CRC
			/// </summary>
			public const uint CALC_CRC_DMA = 0x00000050;
		}

		/// <summary>
		/// Rh850 device commands enumeration
		/// </summary>
		public enum DeviceCommands : uint
		{
			/// <summary>
			/// Inquiry command
			/// </summary>
			INQUIRY_CMD = 0x00,
			/// <summary>
			/// Erase command
			/// </summary>
			ERASE_CMD = 0x12,
			/// <summary>
			/// Program command
			/// </summary>
			PROGRAM_CMD = 0x13,
			/// <summary>
			/// Extended read command
			/// </summary>
			EXTENDED_READ_CMD = 0x14,
			/// <summary>
			/// Read command
			/// </summary>
			READ_CMD = 0x15,
			/// <summary>
			/// Verify command
			/// </summary>
			VERIFY_CMD = 0x16,
			/// <summary>
			/// CRC command
			/// </summary>
			CRC_CMD = 0x18,
			/// <summary>
			/// Configuration clear command
			/// </summary>
			CONFIG_CLEAR_CMD = 0x1C,
			/// <summary>
			/// Protection set command
			/// </summary>
			PROTECTION_SET_CMD = 0x20,
			/// <summary>
			/// Protection get command
			/// </summary>
			PROTECTION_GET_CMD = 0x21,
			/// <summary>
			/// Lock_bit set command
			/// </summary>
			LOCKBIT_SET_CMD = 0x22,
			/// <summary>
			/// Lock_bit get command
			/// </summary>
			LOCKBIT_GET_CMD = 0x23,
			/// <summary>
			/// Option set command
			/// </summary>
			OPTION_SET_CMD = 0x26,
			/// <summary>
			/// Option get command
			/// </summary>
			OPTION_GET_CMD = 0x27,
			/// <summary>
			/// ID Authentication set command
			/// </summary>
			ID_AUTH_SET_CMD = 0x28,
			/// <summary>
			/// Serial programming disable command
			/// </summary>
			SP_DISABLE_CMD = 0x29,
			/// <summary>
			/// ID code set command
			/// </summary>
			IDCODE_SET_CMD = 0x2A,
			/// <summary>
			/// ID code get command
			/// </summary>
			IDCODE_GET_CMD = 0x2B,
			/// <summary>
			/// ID Authentication mode get command
			/// </summary>
			ID_AUTH_MODE_GET_CMD = 0x2C,
			/// <summary>
			/// OTP set command
			/// </summary>
			OTP_SET_CMD = 0x2D,
			/// <summary>
			/// OTP get command
			/// </summary>
			OTP_GET_CMD = 0x2E,
			/// <summary>
			/// ID Authentication check command
			/// </summary>
			ID_AUTH_CHECK_CMD = 0x30,
			/// <summary>
			/// Set frequency command
			/// </summary>
			FREQUENCY_SET_CMD = 0x32,
			/// <summary>
			/// Device type get command
			/// </summary>
			DEVICE_TYPE_GET_CMD = 0x38,
			/// <summary>
			/// Bootstrap command
			/// </summary>
			BOOTSTRAP_CMD = 0x3F,
			/// <summary>
			/// Signature get command
			/// </summary>
			SIGNATURE_GET_CMD = 0x3A,
			/// <summary>
			/// ICU_S Option set command
			/// </summary>
			ICU_S_OPTION_SET_CMD = 0x6E,
			/// <summary>
			/// ICU_S Validate command
			/// </summary>
			ICU_S_VALIDATE_CMD = 0x70,
			/// <summary>
			/// ICU_S Mode check command
			/// </summary>
			ICU_S_MODE_CHECK_CMD = 0x71,
			/// <summary>
			/// ICU_S Region erase command
			/// </summary>
			ICU_REGION_ERASE_CMD = 0x72,
			/// <summary>
			/// Extended option 2 set command
			/// </summary>
			EXTENDED_OPTION2_SET_CMD = 0x74,
			/// <summary>
			/// Extended option 1 set command
			/// </summary>
			EXTENDED_OPTION1_SET_CMD = 0x75,
			/// <summary>
			/// Extended option check command
			/// </summary>
			EXTENDED_OPTION_CHK_CMD = 0x76,
			/// <summary>
			/// Flash ID check command
			/// </summary>
			FLASH_ID_CHECK_CMD = 0x78,
			/// <summary>
			/// Config write command
			/// </summary>
			CONFIG_WRITE_CMD = 0x79,
			/// <summary>
			/// Config verify command
			/// </summary>
			CONFIG_VERIFY_CMD = 0x7A,
		}

		/// <summary>
		/// Enumerated type to record communication error code on the device side for a particular command execution
		/// </summary>
		public enum DeviceErrorCodes : uint
		{
			/// <summary>
			/// Unsupported command error
			/// </summary>
			UNSUPPORTED_CMD_ERROR = 0xC0,
			/// <summary>
			/// Packet error
			/// </summary>
			PACKET_ERROR = 0xC1,
			/// <summary>
			/// Checksum error
			/// </summary>
			CHECKSUM_ERROR = 0xC2,
			/// <summary>
			/// Flow error
			/// </summary>
			FLOW_ERROR = 0xC3,
			/// <summary>
			/// Address error
			/// </summary>
			ADDRESS_ERROR = 0xD0,
			/// <summary>
			/// Osc clk error
			/// </summary>
			OSC_CLK_ERROR = 0xD1,
			/// <summary>
			/// Cpu clk error
			/// </summary>
			CPU_CLK_ERROR = 0xD2,
			/// <summary>
			/// Baud range error
			/// </summary>
			BAUD_RANGE_ERROR = 0xD3,
			/// <summary>
			/// Baud margin error
			/// </summary>
			BAUD_MARGIN_ERROR = 0xD4,
			/// <summary>
			/// Area error
			/// </summary>
			AREA_ERROR = 0xD5,
			/// <summary>
			/// Endian error
			/// </summary>
			ENDIAN_ERROR = 0xD7,
			/// <summary>
			/// Protection error
			/// </summary>
			PROTECTION_ERROR = 0xDA,
			/// <summary>
			/// Ser prog id error
			/// </summary>
			SER_PROG_ID_ERROR = 0xDB,
			/// <summary>
			/// Ser prog disable error
			/// </summary>
			SER_PROG_DISABLE_ERROR = 0xDC,
			/// <summary>
			/// Lock bit error
			/// </summary>
			LOCK_BIT_ERROR = 0xDD,
			/// <summary>
			/// Otp enable error
			/// </summary>
			OTP_ENABLE_ERROR = 0xDE,
			/// <summary>
			/// Blank error
			/// </summary>
			BLANK_ERROR = 0xE0,
			/// <summary>
			/// Erase error
			/// </summary>
			ERASE_ERROR = 0xE1,
			/// <summary>
			/// Write error
			/// </summary>
			WRITE_ERROR = 0xE2,
			/// <summary>
			/// Verify error
			/// </summary>
			VERIFY_ERROR = 0xE3,
			/// <summary>
			/// Fcu error
			/// </summary>
			FCU_ERROR = 0xE6,			
            /// <summary>
            /// Sequence error
            /// </summary>
            SEQ_ERROR = 0xE7,
            /// <summary>
            /// Configuration data error
            /// </summary>
            CFG_DATA_ERROR = 0xE8,
            /// <summary>
            /// Configuration table error
            /// </summary>
            CFG_TBL_ERROR = 0xE9,
            /// <summary>
            /// Otp access error
            /// </summary>
            OTP_ACCESS_ERROR = 0xEA,
            /// <summary>
            /// Protection terminal error
            /// </summary>
            PROT_TERMINAL_ERROR = 0xEB,
            /// <summary>
            /// Generic error
            /// </summary>
            GENERIC_ERROR = 0xFF
		}

        /// <summary>
        /// Enumerated type to record communication error code on the microblaze side for a particular command execution.
        /// </summary>
        public enum MbStatusCodes : uint
		{
			/// <summary>
			/// Status ok
			/// </summary>
			STATUS_OK = 0x00000000,
			/// <summary>
			/// Low speed download phase timeout error prior to the command execution.
			/// </summary>
			STATUS_HSL_TIMEOUT_ERROR = 0xE1000000,
			/// <summary>
			/// Command execution timeout error. A shorter timeout value can be set to speed up your E2 sessions. But it should be cautiously chosen based on the command complexity.
			/// </summary>
			STATUS_HSH_TIMEOUT_ERROR = 0xE2000000,
			/// <summary>
			/// Buffer size error.
			/// </summary>
			STATUS_BUFFER_SIZE_ERROR = 0xE3000000,
			/// <summary>
			/// CRC32 error; populated during DMA operation or execution of CRC read command
			/// </summary>
			STATUS_CRC_ERROR = 0xE4000000,
			/// <summary>
			///Length readback error; populated during DMA operation
			/// </summary>
			STATUS_LEN_ERROR = 0xE5000000,
			/// <summary>
			/// ICU_S region erase error
			/// </summary>
			STATUS_ICU_ERASE_ERROR = 0xE6000000,
			/// <summary>
			/// Invalid
			/// </summary>
			STATUS_INVALID = 0xEE000000,
			/// <summary>
			/// Unknown command error
			/// </summary>
			STATUS_UNKNOWN_CMD_ERROR = 0xDEADC0DE
		}


        /// <summary>
        /// Constructor of AlgoSerialDesignRh850Rv40F Class 
        /// </summary>
        /// <param name="api">The api object</param>
        public AlgoSerialDesignRh850Rv40F(IAlgoFpgaApi api)
        {
            _api = api;
        }

		/// <summary>
		/// Get array of bytes from resource file
		/// </summary>
		/// <returns>Array of bytes</returns>
		public byte[] GetByteCode()
		{
            //Get ifuApiResource binary file
			// This is the soft processor program image stored in the assembly resources. The
			// resource getter casts with a null-safe cast, so a missing resource returns null.
			return Properties.Resources.SdkSerialDesignRh850Rv40F;
        }

        /// <summary>
        /// Get the microblaze status in the area of shared memory
        /// </summary>
        /// <param name="timeoutMs"></param>
        /// <returns></returns>
        public uint MbGetStatusWord(long timeoutMs)
		{
			// The status starts nonzero so that a loop that never reads cannot look like success.
			uint status = 1;
			int sleepTime = 5;
			// The status word is polled every 5 ms. For example, timeoutMs 1000 gives 201 reads.
			// Zero means the command is done. If it never reaches zero, the last nonzero value is
			// returned instead of an error being raised.
			var retry = timeoutMs / sleepTime + 1;
			for (int i = 0; i < retry; i++)
			{
				status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);

				if (status == 0)
				{
					break;
				}
				else
				{
					Thread.Sleep(sleepTime);
				}
			}
			return status;
		}


        /// <summary>
        /// wait Microblaze basic startup for 100 ms
        /// mainly used because of low_speed_communcation 
        /// consideration 
        /// </summary>
        public void MbGetControlWord(long timeoutMs = TIMEOUT_100_MSEC)
        {
            uint ctrl = 1;
            int sleepTime = 1;
            // The command word is polled once per millisecond until the soft processor clears it
            // to zero, which shows it has taken the command. The default of 100 gives 101 reads.
            var retry = timeoutMs / sleepTime + 1; 
            for (int i = 0; i < retry; i++)
            {
                ctrl = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD);
                if (ctrl == 0)
                {
                    break;
                }
                else
                {
                    Thread.Sleep(sleepTime);
                }
            }
            // If the command word is still set after the wait, the command was not accepted, and
            // this throws instead of returning a status.
            if (ctrl != 0)
            {
                throw new ViperException(ErrorCodes.CommonInvalidPhyArg, $"MB - DMA initialization failed. ");
            }
        }

		/// <summary>
		/// wait Microblaze command executon in the area of shared memory and returns back the status
		/// </summary>
		public uint MbWait4CommandExecution()
		{
			// Despite the name, this polls the status word and not the command word, with the 10 s
			// DMA timeout.
			return MbGetStatusWord(TIMEOUT_DMA_OPERATION);
		}

		/// <summary>
		/// wait Microblaze command executon in the area of shared memory and returns back the status
		/// </summary>
		/// <param name="areaCrc"></param>
		/// <returns></returns>
		public uint MbWait4CrcCommandExecution(ref uint areaCrc)
		{
			// The CRC register is read only on success. On failure areaCrc keeps the value the
			// caller passed in.
			var status = MbGetStatusWord(TIMEOUT_DMA_OPERATION);
			if (status == (uint)MbStatusCodes.STATUS_OK)
			{
				// The same register is used for input and output: StartCrcCalcDma writes the
				// initial CRC value here, and after the command the result is read back from it.
				areaCrc = _api.MBReadMemory(MbRegister.MB_EXPECTED_CRC32);
			}
			return status;
		}
		
		/// <summary>
		/// Start communication see R01AN5209EJ0010_RH850_RL78_MB_HS_IO_APL_RX. p26
		/// Check MB with command 0x10.
		/// Low speed communication specification for Rh850 QSPI programming
		/// Low speed download: Initializing, baudrate, protect
		/// </summary>
		/// <param name="sckFreq">SCK Frequency measurement </param>
		/// <param name="bootCode">Bootcode which will be returned from command</param>
		/// <returns>Microblaze status.</returns>
		public uint InitializeDevice(ref byte bootCode, uint sckFreq)
		{
			// The data buffer address is set before DEVICE_INIT is issued.
			_api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
			_api.MBWriteMemory(sckFreq, MbRegister.MB_PARAM_A);
			// The command word is written last, after the address and parameter registers, because
			// it triggers execution.
			_api.MBWriteMemory(MbCommands.DEVICE_INIT, MbRegister.MB_COMMAND_WORD);
			Thread.Sleep(10);
			uint status = MbGetStatusWord(TIMEOUT_1_SEC);
			if (status == 0)
			{
				// Only the low byte of MB_DATA is kept as the boot code. On a nonzero status
				// bootCode is left unchanged.
				bootCode = (byte)_api.MBReadMemory(MbRegister.MB_DATA);

			}
			return status;
		}

		/// <summary>
		/// Execute device command
		/// </summary>
		/// <param name="deviceCommand">Device command</param>
		/// <param name="prmBuffer">Parameter buffer</param>
		/// <param name="prmCount">Parameter buffer byte count</param>
		/// <param name="timeOutInMs">Microblaze command execution timeout in ms</param>
		/// <param name="slowMode">Slow mode in download phase</param>
		/// <param name="dataBuffer">Shared memory data buffer</param>
		/// <param name="dataCount">Number of bytes to write in data buffer</param>
		/// <returns>Microblaze response value and status, ErrorValue register in the case of failure</returns>
		public MbApiResponse ExecuteCommand(DeviceCommands deviceCommand, byte[] prmBuffer, uint prmCount, uint timeOutInMs = TIMEOUT_1_SEC, bool slowMode = false, byte[] dataBuffer = null, uint dataCount = 0)
		{
			var operationResponse = new MbApiResponse
			{
				Fail = false
			};

			// A null prmBuffer passes this check. In that case no parameter bytes are written, but
			// prmCount is still sent in MB_PARAM_B.
			if ((prmBuffer is not null) && prmBuffer.Length < prmCount)
			{
				throw new ViperException(ErrorCodes.CommonInvalidPhyArg, $" prmBuffer size is smaller than prmCount !");
			}

			// A null dataBuffer with a nonzero dataCount passes this check. The count is still
			// sent to the soft processor, but nothing is read back.
			if ((dataBuffer is not null) && dataBuffer.Length < dataCount)
			{
				throw new ViperException(ErrorCodes.CommonInvalidPhyArg, $" dataBuffer size is smaller than dataCount !");
			}

			// The data area begins at MB_DATA_BUFFER_START_ADDRESS and the parameter area begins
			// 0x100 bytes after it. A dataCount above 0x100 would therefore overlap the parameters
			// written below.
			if (dataCount > MB_DATA_BUFFER_CMD_PRM_OFFSET)
			{
				throw new ViperException(ErrorCodes.CommonInvalidPhyArg, $" dataBuffer size exceeds the max {MB_DATA_BUFFER_CMD_PRM_OFFSET} bytes!");
			}

			//Set up microblaze start address for command paramenter buffer
			_api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS + MB_DATA_BUFFER_CMD_PRM_OFFSET, MbRegister.MB_PARAM_A);

			//Write device command paramenter count in MB_PARAM_B
			_api.MBWriteMemory(prmCount, MbRegister.MB_PARAM_B);

			//Fill-in the buffer and write in Microblaze memory commands parameters
			if ((prmBuffer != null) && prmCount != 0x00000000)
			{
				// Round the parameter count down to whole 32-bit words, then add one word. For
				// example, prmCount 5 gives 4 + 4 = 8 bytes, and prmCount 8 gives 8 + 4 = 12. The
				// copy therefore always has at least prmCount bytes, is a multiple of four, and
				// zero-pads the tail.
				var byteOffsetCnt = (int)(prmCount / 4) * 4;

				byteOffsetCnt += 4;
				var prmBufferCopy = new byte[byteOffsetCnt];

				//Copy command data into buffer
				Array.Copy(prmBuffer, prmBufferCopy, prmCount);

				// The loop steps over the padded copy rather than prmBuffer, so reading four bytes
				// at a time never runs past the end even when prmCount is not a multiple of four.
				for (uint i = 0; i < prmBufferCopy.Length; i += 4)
				{
					// Bytes are packed little-endian into each word: byte 0 is the lowest byte and
					// byte 3 the highest. The read-back loops below unpack them in the same order.
					var wordData = (uint)((prmBufferCopy[i + 0] << 0) | (prmBufferCopy[i + 1] << 8) | (prmBufferCopy[i + 2] << 16) | (prmBufferCopy[i + 3] << 24));
					_api.MBWriteMemory(wordData, MB_DATA_BUFFER_START_ADDRESS + MB_DATA_BUFFER_CMD_PRM_OFFSET + i);
				}
			}

			//Write device command parameter slowmode in MB_PARAM_C
			_api.MBWriteMemory(slowMode ? (uint)1 : (uint)0, MbRegister.MB_PARAM_C);

			//Write device command data count in MB_DATA_LENGTH
			_api.MBWriteMemory(dataCount, MbRegister.MB_DATA_LENGTH);

			//Write device command data buffer gross in MB_ADDRESS
			_api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);

			//Write device command in MB_DEV_CMD
			_api.MBWriteMemory((uint)deviceCommand, MbRegister.MB_DEV_CMD);

			//Write device command timeout in MB_TIMEOUT
			_api.MBWriteMemory(timeOutInMs * TIMEOUT_1_SEC, MbRegister.MB_TIMEOUT);

			//Write microblaze command (execute command) in MB_COMMAND_WORD
			_api.MBWriteMemory(MbCommands.EXECUTE_COMMAND, MbRegister.MB_COMMAND_WORD);

            //wait for 1ms 
            Thread.Sleep(1);
			

			//Wait for microblaze status 
			var status = MbGetStatusWord(timeOutInMs);

			if (status != (uint)MbStatusCodes.STATUS_OK)
			{
				operationResponse.Fail = true;
				// On failure ResponseValue holds the status word itself, for example 0xE2000000
				// for a command timeout. It does not hold the contents of MB_RES.
				operationResponse.ResponseValue = status;

				//Read error response value from microblaze
				uint commandCode = _api.MBReadMemory(MbRegister.MB_RES);

				//Read error status code from microblaze
				uint errorCode = _api.MBReadMemory(MbRegister.MB_STS);

				// Only the low seven bits of MB_RES are used as the device command code.
				// Enum.GetName returns null for a code that is not in an enum, and string
				// concatenation treats that null as empty, so an unknown code leaves a blank gap
				// in the message instead of throwing.
				operationResponse.ResponseString = Enum.GetName(typeof(DeviceCommands),commandCode & 0x7F) + " operation failed. Error code " + Enum.GetName(typeof(DeviceErrorCodes),errorCode) + ".";
			}
			else if (dataBuffer != null)
			{

				// This is the number of bytes that fill whole words, rounded down to a multiple of
				// four. For example, a dataCount of 10 gives 8 here, and the remaining 2 bytes are
				// taken from one extra word below.
				var dwordCnt = (dataCount / 4) * 4;

				for (uint i = 0; i < dwordCnt; i += 4)
				{
					var wordData = _api.MBReadMemory(MB_DATA_BUFFER_START_ADDRESS + i);
					dataBuffer[i + 0] = (byte)wordData;
					dataBuffer[i + 1] = (byte)(wordData >> 8);
					dataBuffer[i + 2] = (byte)(wordData >> 16);
					dataBuffer[i + 3] = (byte)(wordData >> 24);
				}

				// A trailing partial word is read once, and only its low bytes are stored, so
				// dataBuffer is never written past dataCount.
				if (dataCount - dwordCnt != 0)
				{
					var wordData = _api.MBReadMemory(MB_DATA_BUFFER_START_ADDRESS + dwordCnt);

					for (int i = 0; i < (dataCount - dwordCnt); i++)
					{
						dataBuffer[dwordCnt + i] = (byte)(wordData >> (i * 8));
					}
				}
			}
			else
			{
				//Read microblaze status
				operationResponse.ResponseValue = _api.MBReadMemory(MbRegister.MB_STS);
			}

			return operationResponse;
		}

		/// <summary>
		/// Start write flash through Microblaze
		/// </summary>
		/// <param name="areaStartAddress">start address in device.</param>
		/// <param name="areaLength">area length.</param>
		/// <param name="mode">cdm execution mode.</param> 
		/// <returns></returns>
		public void StartWriteFlashDma(DeviceCommands mode, uint areaStartAddress, uint areaLength)
		{
			//Write device area start address in MB_PARAM_A
			_api.MBWriteMemory(areaStartAddress, MbRegister.MB_PARAM_A);

			//Write device command data count in MB_DATA_LENGTH
			_api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);

			////Write device command timeout in MB_TIMEOUT
			_api.MBWriteMemory(TIMEOUT_5_SEC * TIMEOUT_1_SEC, MbRegister.MB_TIMEOUT);

			//Write device command in MB_DEV_CMD
			_api.MBWriteMemory((uint)mode, MbRegister.MB_DEV_CMD);

			//Write microblaze command (receive uart using pin-ext_gpio0 write) in MB_COMMAND_WORD
			_api.MBWriteMemory(MbCommands.WRITE_FLASH_DMA, MbRegister.MB_COMMAND_WORD);

			// wait 1ms for low speed communication
			MbGetControlWord();
		}


		/// <summary>
		/// Start verify flash through Microblaze
		/// </summary>
		/// <param name="areaStartAddress">start address in device.</param>
		/// <param name="areaLength">area length.</param>
		/// <param name="mode">Read mode of verify operation</param>
		/// <returns></returns>
		public void StartVerifyFlashDma(DeviceCommands mode, uint areaStartAddress, uint areaLength)
		{
			//Write device area start address in MB_PARAM_A
			_api.MBWriteMemory(areaStartAddress, MbRegister.MB_PARAM_A);

			//Write device command data count in MB_DATA_LENGTH
			_api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);

			//Write device command timeout in MB_TIMEOUT
			_api.MBWriteMemory(TIMEOUT_1_SEC * TIMEOUT_1_SEC, MbRegister.MB_TIMEOUT);

			//Write device command in MB_DEV_CMD
			_api.MBWriteMemory((uint)mode, MbRegister.MB_DEV_CMD);

			//Write microblaze command (transmit uart using pin-ext_gpio1 write) in MB_COMMAND_WORD
			_api.MBWriteMemory((mode == DeviceCommands.EXTENDED_READ_CMD) ? MbCommands.EXTENDED_VERIFY_FLASH_DMA : MbCommands.VERIFY_FLASH_DMA, MbRegister.MB_COMMAND_WORD);

			// wait 1ms for low speed communication
			MbGetControlWord();

		}


        /// <summary>
        /// Start CRC calc through Microblaze
        /// </summary>
        /// <param name="initialCrcValue">initial crc value</param>
        /// <param name="areaLength">area length.</param>
        /// <returns></returns>
        public void StartCrcCalcDma(uint initialCrcValue, uint areaLength)
        {
            _api.MBWriteMemory(initialCrcValue, MbRegister.MB_EXPECTED_CRC32);
            _api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.CALC_CRC_DMA, MbRegister.MB_COMMAND_WORD);

            // wait 1ms for low speed communication
            MbGetControlWord();
        }


        /// <summary>
        /// Read memory in target device and store in local buffer
        /// </summary>
        /// <param name="mode">Read mode</param>
        /// <param name="areaStartAddress">Area start address</param>
        /// <param name="areaLength">Area length</param>
        /// <param name="data">Where to store data</param>
        public uint ReadFlashDma(DeviceCommands mode, uint areaStartAddress, uint areaLength, byte[] data)
		{

			// Each bounds check compares against the byte array length only. It returns a status
			// code instead of throwing, and it runs before any register is written.
			if (areaLength > data.Length)
			{
				return (uint)MbStatusCodes.STATUS_BUFFER_SIZE_ERROR;
			}

			//Write device area start address in MB_PARAM_A
			_api.MBWriteMemory(areaStartAddress, MbRegister.MB_PARAM_A);

			//Write device command data count in MB_DATA_LENGTH
			_api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);

			//Write device command timeout in MB_TIMEOUT
			_api.MBWriteMemory(TIMEOUT_1_SEC * TIMEOUT_1_SEC, MbRegister.MB_TIMEOUT);

			//Write device command in MB_DEV_CMD
			_api.MBWriteMemory((uint)mode, MbRegister.MB_DEV_CMD);

			//Write microblaze command (transmit uart using pin-ext_gpio1 write) in MB_COMMAND_WORD
			_api.MBWriteMemory((mode == DeviceCommands.EXTENDED_READ_CMD) ? MbCommands.EXTENDED_READ_FLASH_DMA : MbCommands.READ_FLASH_DMA, MbRegister.MB_COMMAND_WORD);

			//Setup DMA engine
			_api.StartReadDmaTransfer(data, (int)areaLength);

			//Wait microblaze status
			return MbGetStatusWord(TIMEOUT_DMA_OPERATION);
		}


		/// <summary>
		/// Read memory in target device and store in local buffer
		/// </summary>
		/// <param name="mode">Read mode</param>
		/// <param name="areaStartAddress">Area start address</param>
		/// <param name="areaLength">Area length</param>
		/// <param name="data">Where to store data</param>
		public uint ReadMemoryNoDma(DeviceCommands mode, uint areaStartAddress, uint areaLength, byte[] data)
		{

			if (areaLength > data.Length)
			{
				return (uint)MbStatusCodes.STATUS_BUFFER_SIZE_ERROR;
			}

			uint i = 0;
			while (i < areaLength)
			{
				// Each transfer is split into chunks of at most 1 KB of buffer. For example,
				// areaLength 2600 gives chunks of 1024, 1024 and 552 bytes, with the device
				// address moved forward by i each time.
				uint currSize = MB_DATA_BUFFER_MAX_SIZE_1KB;

				if ((areaLength - i) < currSize)
				{
					currSize = areaLength - i;
				}

				//Write device area start address in MB_PARAM_A
				_api.MBWriteMemory(areaStartAddress + i, MbRegister.MB_PARAM_A);

				//Write device command data count in MB_DATA_LENGTH
				_api.MBWriteMemory(currSize, MbRegister.MB_DATA_LENGTH);

				//Set up microblaze start address for data buffer
				_api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);

				//Write device command timeout in MB_TIMEOUT
				_api.MBWriteMemory(TIMEOUT_1_SEC * TIMEOUT_1_SEC, MbRegister.MB_TIMEOUT);

				//Write device command in MB_DEV_CMD
				_api.MBWriteMemory((uint)mode, MbRegister.MB_DEV_CMD);

				//Write microblaze command (transmit uart using pin-ext_gpio1 write) in MB_COMMAND_WORD
				_api.MBWriteMemory((mode == DeviceCommands.EXTENDED_READ_CMD) ? MbCommands.EXTENDED_READ_FLASH : MbCommands.READ_FLASH, MbRegister.MB_COMMAND_WORD);

				//Wait microblaze status
				var status = MbGetStatusWord(TIMEOUT_1_SEC);

				if (status != (uint)MbStatusCodes.STATUS_OK)
				{
					return status;
				}

				//Copy command data into local buffer
				for (uint j = 0; j < currSize; j += 4)
				{
					var wordData = _api.MBReadMemory(MB_DATA_BUFFER_START_ADDRESS + j);
					// Only the bytes of the chunk are stored, so a partial last word stays within the area
					for (int k = 0; k < 4 && j + k < currSize; k++)
					{
						data[i + j + k] = (byte)(wordData >> (k * 8));
					}
				}

				// Update pointer
				i += currSize;
			}
			// Success is reported only after every chunk has returned OK. An areaLength of zero
			// writes nothing and returns OK at once.
			return (uint)MbStatusCodes.STATUS_OK;
		}


		/// <summary>
		/// Program flash memory in device. The flash area must be erased before calling this function.
		/// </summary>
		/// <param name="mode">Read mode</param>
		/// <param name="areaStartAddress">Area start address</param>
		/// <param name="areaLength">Area length</param>
		/// <param name="data">Data to program</param>
		public uint ProgramFlashNoDma(DeviceCommands mode, uint areaStartAddress, uint areaLength, byte[] data)
		{

			if (areaLength > data.Length)
			{
				return (uint)MbStatusCodes.STATUS_BUFFER_SIZE_ERROR;
			}

			uint i = 0;
			while (i < areaLength)
			{
				uint currSize = MB_DATA_BUFFER_MAX_SIZE_1KB;

				if ((areaLength - i) < currSize)
				{
					currSize = areaLength - i;
				}

				//Fill-in the buffer and write in Microblaze memory commands parameters
				for (uint j = 0; j < currSize; j += 4)
				{
					// Every chunk is placed at the start of the data buffer. A full 1 KB chunk
					// occupies bytes 0x20 to 0x41F, which also covers the parameter area at 0x120.
					// A partial last word takes only the bytes of the chunk; the rest is not sent.
					uint wordData = 0;
					for (int k = 0; k < 4 && j + k < currSize; k++)
					{
						wordData |= (uint)data[i + j + k] << (k * 8);
					}
					_api.MBWriteMemory(wordData, MB_DATA_BUFFER_START_ADDRESS + j);
				}

				//Write device area start address in MB_PARAM_A
				_api.MBWriteMemory(areaStartAddress + i, MbRegister.MB_PARAM_A);

				//Write device area end address in MB_PARAM_B
				_api.MBWriteMemory((areaStartAddress + i + currSize) - 1, MbRegister.MB_PARAM_B);

				//Set up microblaze start address for data buffer
				_api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);

				//Write device command timeout in MB_TIMEOUT
				_api.MBWriteMemory(TIMEOUT_1_SEC * TIMEOUT_1_SEC, MbRegister.MB_TIMEOUT);

				//Write device command in MB_DEV_CMD
				_api.MBWriteMemory((uint)mode, MbRegister.MB_DEV_CMD);

				//Write microblaze command (transmit uart using pin-ext_gpio1 write) in MB_COMMAND_WORD
				_api.MBWriteMemory(MbCommands.WRITE_FLASH, MbRegister.MB_COMMAND_WORD);


				// i moves forward before the status is checked. On failure the status is returned
				// right away, so the skipped chunk is never retried.
				i += currSize;

				//Wait microblaze status
				var status = MbGetStatusWord(TIMEOUT_1_SEC);

				if (status != (uint)MbStatusCodes.STATUS_OK)
				{
					return status;
				}
			}

			return (uint)MbStatusCodes.STATUS_OK;

		}

		/// <summary>
		/// Verify flash memory in device
		/// </summary>
		/// <param name="mode">Read mode</param>
		/// <param name="areaStartAddress">Area start address</param>
		/// <param name="areaLength">Area length</param>
		/// <param name="data">Data to verify against</param>
		public uint VerifyFlashNoDma(DeviceCommands mode, uint areaStartAddress, uint areaLength, byte[] data)
		{

			if (areaLength > data.Length)
			{
				return (uint)MbStatusCodes.STATUS_BUFFER_SIZE_ERROR;
			}

			uint i = 0;
			while (i < areaLength)
			{
				uint currSize = MB_DATA_BUFFER_MAX_SIZE_1KB;

				if ((areaLength - i) < currSize)
				{
					currSize = areaLength - i;
				}

				//Fill-in the buffer and write in Microblaze memory commands parameters
				for (uint j = 0; j < currSize; j += 4)
				{
					// A partial last word takes only the bytes of the chunk; the rest is not sent.
					uint wordData = 0;
					for (int k = 0; k < 4 && j + k < currSize; k++)
					{
						wordData |= (uint)data[i + j + k] << (k * 8);
					}
					_api.MBWriteMemory(wordData, MB_DATA_BUFFER_START_ADDRESS + j);
				}

				//Write device area start address in MB_PARAM_A
				_api.MBWriteMemory(areaStartAddress + i, MbRegister.MB_PARAM_A);

				//Write device command data count in MB_DATA_LENGTH
				_api.MBWriteMemory(currSize, MbRegister.MB_DATA_LENGTH);

				//Set up microblaze start address for data buffer
				_api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);

				//Write device command timeout in MB_TIMEOUT
				_api.MBWriteMemory(TIMEOUT_1_SEC * TIMEOUT_1_SEC, MbRegister.MB_TIMEOUT);

				//Write device command in MB_DEV_CMD
				_api.MBWriteMemory((uint)mode, MbRegister.MB_DEV_CMD);

				//Write microblaze command (transmit uart using pin-ext_gpio1 write) in MB_COMMAND_WORD                
				_api.MBWriteMemory((mode == DeviceCommands.EXTENDED_READ_CMD) ? MbCommands.EXTENDED_VERIFY_FLASH : MbCommands.VERIFY_FLASH, MbRegister.MB_COMMAND_WORD);

				i += currSize;

				//Wait microblaze status
				var status = MbGetStatusWord(TIMEOUT_1_SEC);

				if (status != (uint)MbStatusCodes.STATUS_OK)
				{
					return status;
				}
			}
			return (uint)MbStatusCodes.STATUS_OK;
		}

		/// <summary>
		/// Erase flash slave memory in device
		/// </summary>
		/// <param name="areaSize">Area size</param>
		/// <param name="eraseUnit">Erase unit</param>
		public MbApiResponse EraseIcuSlaveRegion(uint areaSize, uint eraseUnit, uint timeOutInMs = TIMEOUT_1_SEC)
		{
			var operationResponse = new MbApiResponse
			{
				Fail = false
			};

			//Write area size in MB_PARAM_A
			_api.MBWriteMemory(areaSize, MbRegister.MB_PARAM_A);

			//Write erase unit in MB_PARAM_B
			_api.MBWriteMemory(eraseUnit, MbRegister.MB_PARAM_B);

			//Write device command timeout in MB_TIMEOUT
			_api.MBWriteMemory(timeOutInMs * TIMEOUT_1_SEC, MbRegister.MB_TIMEOUT);

			//Write device command in MB_DEV_CMD
			_api.MBWriteMemory((uint)DeviceCommands.ICU_REGION_ERASE_CMD, MbRegister.MB_DEV_CMD);

			//Write microblaze command (transmit uart using pin-ext_gpio1 write) in MB_COMMAND_WORD
			_api.MBWriteMemory(MbCommands.ERASE_ICU_S_REGION, MbRegister.MB_COMMAND_WORD);

			// wait 1ms for low speed communication
			Thread.Sleep(1);
			
			//Wait for microblaze status 
			var status = MbGetStatusWord(timeOutInMs);

			if (status != (uint)MbStatusCodes.STATUS_OK)
			{
				operationResponse.Fail = true;
				operationResponse.ResponseValue = status;

				//Read error response value from microblaze
				uint commandCode = _api.MBReadMemory(MbRegister.MB_RES);

				//Read error status code from microblaze
				uint errorCode = _api.MBReadMemory(MbRegister.MB_STS);

				// The message is built the same way as in ExecuteCommand, using the low seven bits
				// of MB_RES and the device error code name, either of which may come out blank.
				operationResponse.ResponseString = Enum.GetName(typeof(DeviceCommands),commandCode & 0x7F) + " operation failed. Error code " + Enum.GetName(typeof(DeviceErrorCodes),errorCode) + ".";
			}
			return operationResponse;
		}
	}
}
