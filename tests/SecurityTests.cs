/*
 * Each theory programs one security setting into the flash options, once for each algorithm, and
 * then shows that a later run on the same device fails. Where the setting can be lifted, an erase
 * restores normal access. Each case builds its own HostRun, so all its runs share one device.
 */
using Xunit;

namespace Tests
{
    /// <summary>The security settings of the flash options on both algorithms.</summary>
    public class SecurityTests
    {
        [Theory]
        [InlineData("AlgoRh850Std", "std_idauth.rpi", "00112233445566778899AABBCCDDEEFF")]
        [InlineData("AlgoRh850P1C", "p1c_idauth.rpi", "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF")]
        public void IdAuthenticationNeedsThePasswordUntilErase(string algorithm, string file, string password)
        {
            var host = new HostRun(algorithm);
            Assert.True(host.Run(file, "program"), host.Output);

            // Without a password, info fails at the ID authentication check.
            Assert.False(host.Run("info"));
            Assert.Contains("info: FAILED: DUT0 ID_AUTH_CHECK_CMD operation failed. Error code SER_PROG_ID_ERROR.", host.Output);

            // With the password, which is 16 bytes for Std and 32 bytes for P1C, info and erase
            // pass in one run.
            Assert.True(host.Run("SerialPasswordId=" + password, "info", "erase"), host.Output);
            // After the erase, info passes again without a password.
            Assert.True(host.Run("info"), host.Output);
        }

        [Theory]
        [InlineData("AlgoRh850Std", "std_readprot.rpi")]
        [InlineData("AlgoRh850P1C", "p1c_readprot.rpi")]
        public void ReadProtectionRefusesReadsUntilErase(string algorithm, string file)
        {
            var host = new HostRun(algorithm);
            Assert.True(host.Run(file, "program"), host.Output);

            // Reading is refused for the address range 0x0-0xFFFF.
            Assert.False(host.Run("read:" + System.IO.Path.GetTempPath()));
            Assert.Contains("DUT0 read protected! Address range 0x0-0xFFFF is not accessible.", host.Output);

            // The block erase stops at the address limit; the config clear that ends the protection still runs.
            Assert.True(host.Run("HighestAddressForErasing=0x1000", "erase"), host.Output);
            // ReadAll asserts on its own that the full read now passes.
            host.ReadAll();
        }

        [Theory]
        [InlineData("AlgoRh850Std", "std_spd.rpi")]
        [InlineData("AlgoRh850P1C", "p1c_spd.rpi")]
        public void DisabledSerialProgrammingEndsTheCommunication(string algorithm, string file)
        {
            var host = new HostRun(algorithm);
            Assert.True(host.Run(file, "program"), host.Output);

            // Once serial programming is disabled, info can no longer reach the device.
            Assert.False(host.Run("info"));
            Assert.Contains("info: FAILED: DUT0 failed: No communication with device.", host.Output);
        }
    }
}
