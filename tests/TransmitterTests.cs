using System;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace Impostor.Tests
{
    /// <summary>
    /// Each test starts its own transmitter stand-in in its own network namespace.
    /// </summary>
    [Collection("program")]
    public class TransmitterTests
    {
        private readonly ProgramFixture program;

        public TransmitterTests(ProgramFixture program)
        {
            this.program = program;
        }

        private static Process Transmitter(int n, string arguments)
        {
            // n sets the last MAC byte in hex, so 11 gives 00:50:c2:00:01:0b, and the tests expect
            // address 10.201.0.(n+1).
            return StandIns.Start("transmitter", n + " --mac 00:50:c2:00:01:" + n.ToString("x2") + " " + arguments);
        }

        [Fact]
        public void UnicastTransmitterIsFoundWithItsVersion()
        {
            StandIns.Running(Transmitter(11, "--label Uni --version 1.4.2"), () =>
            {
                User.Device(program, "Uni@10.201.0.12 (1.4.2)");
            });
        }

        [Fact]
        public void MulticastTransmitterIsFoundWithItsVersion()
        {
            StandIns.Running(Transmitter(12, "--label Multi --version 2.0.5 --multicast"), () =>
            {
                User.Device(program, "Multi@10.201.0.13 (2.0.5)");
            });
        }

        [Fact]
        public void TransmittersAnnouncingTogetherAreBothFound()
        {
            // The first answers its product request after the second has announced itself.
            StandIns.Running(Transmitter(17, "--label Slow --version 1.0.0 --answer-delay 3"), () =>
                StandIns.Running(Transmitter(18, "--label Quick --version 1.0.0"), () =>
                {
                    // Slow answers 3 seconds late, so both must be listed, not only the first to
                    // answer.
                    User.Device(program, "Quick@10.201.0.19 (1.0.0)");
                    User.Device(program, "Slow@10.201.0.18 (1.0.0)");
                }));
        }

        [Fact]
        public void TransmitterIsUpdatedOverFtp()
        {
            // Product 0x1234 matches the file's, so the upload is accepted.
            StandIns.Running(Transmitter(13, "--label Ftp --version 1.0.0 --product 0x1234 --ftp-password FTP_PASSWORD_3"), () =>
            {
                string file = StandIns.Firmware("tx.crmx", "crmx --transmitter --product 0x1234 --version 1.1.0");
                User.ChooseFirmware(program, "Ftp@10.201.0.14 (1.0.0)", file);
                // Flashing must be seen before completion, and each step gets 60 seconds.
                User.WaitForStatus(program, "Flashing device...", 60);
                User.WaitForStatus(program, "Update complete.", 60);
                User.Device(program, "Ftp@10.201.0.14 (1.1.0)");
            });
        }

        [Fact]
        public void LoginFallsBackToTheSecondUser()
        {
            StandIns.Running(Transmitter(14, "--label Fallback --version 1.0.0 --ftp-user novatrx --ftp-password FTP_FALLBACK_PASSWORD"), () =>
            {
                string file = StandIns.Firmware("fallback.crmx", "crmx --transmitter --product 0x1234 --version 1.2.0");
                User.ChooseFirmware(program, "Fallback@10.201.0.15 (1.0.0)", file);
                User.Device(program, "Fallback@10.201.0.15 (1.2.0)");
            });
        }

        [Fact]
        public void FirmwareForAnotherProductIsRefused()
        {
            StandIns.Running(Transmitter(15, "--label Other --version 1.0.0 --product 0x1234"), () =>
            {
                string file = StandIns.Firmware("other.crmx", "crmx --transmitter --product 0x4321 --version 9.9.9");
                User.ChooseFirmware(program, "Other@10.201.0.16 (1.0.0)", file);
                User.Answer(program, "The password did not match.", DialogResult.OK);
                User.WaitForStatus(program, "Searching for devices...", 30);
            });
        }

        [Fact]
        public void TransmitterWithoutFtpCannotBeReached()
        {
            StandIns.Running(Transmitter(16, "--label Silent --version 1.0.0 --no-ftp"), () =>
            {
                string file = StandIns.Firmware("silent.crmx", "crmx --transmitter --product 0x1234 --version 1.2.0");
                User.ChooseFirmware(program, "Silent@10.201.0.17 (1.0.0)", file);
                // --no-ftp gives no FTP service, so the upload fails at connecting.
                User.Answer(program, "Could not connect to device. Check your IP settings", DialogResult.OK);
                User.WaitForStatus(program, "Update failed.", 30);
            });
        }
    }
}
