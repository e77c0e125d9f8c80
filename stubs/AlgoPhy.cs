// Stand-in for the host program's base library (AlgoPhy): the programmer's hardware interface that an
// algorithm drives, the MicroBlaze loader and the error codes. Rh850Device.cs implements the interface.
using DataIO.Logger;

namespace AlgoPhy
{
    public enum MBControlE
    {
        Deselect,
    }

    /// <summary>The FPGA board of one programmer site: MicroBlaze memory, DMA, pins and supplies.</summary>
    public interface IAlgoFpgaApi
    {
        void MBLoadByteCode(byte[] byteCode);
        uint MBReadMemory(uint address, bool synchronized = true);
        void MBWriteMemory(uint value, uint address, bool synchronized = true);
        void MBControl(MBControlE control, bool value);
        void StartReadDmaTransfer(byte[] data, int length);
        void StartWriteDmaTransfer(byte[] data, int length);
        void SetPin(string pin, bool level);
        void VccPowerUp(float voltage);
        void VioPowerUp(float voltage);
        void VccPowerDown();
        void VioPowerDown();
    }

    /// <summary>A MicroBlaze design: the byte code it runs.</summary>
    public interface IMicroBlaze
    {
        byte[] GetByteCode();
    }

    public static class MicroBlazeHandler
    {
        public static void LoadByteCode(IMicroBlaze design, IAlgoFpgaApi api)
        {
            api.MBLoadByteCode(design.GetByteCode());
        }
    }

    public class MbApiResponse
    {
        public bool Fail { get; set; }
        public uint ResponseValue { get; set; }
        public string ResponseString { get; set; }
    }

    public static class FpgaDesign
    {
        public static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    public enum ErrorCodes
    {
        SystemError,
        ConstraintViolation,
        CommonInvalidPhyArg,
        HardwareError,
        HwGenericError,
        HwCommError,
        MbHandshakeError,
        STARTMODE_HANDSHAKE_ERROR,
        SerialCommunicationError,
        GLI_CommandTimeout,
        DeviceTypeMismatch,
        IdMisMatch,
        CommandFail,
        AlgoCommandError,
        AlgoSubError,
        FlashProgram,
        FlashRead,
        FlashVerification,
        ProgramFail,
        VerifyFail,
        DataVerifyMismatch,
        ApiFseqDeviceFlashWriteFailed,
        ApiFseqDeviceFlashVerifyFailed,
    }
}
