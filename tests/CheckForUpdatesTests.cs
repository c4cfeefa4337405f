using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Impostor.Tests
{
    /// <summary>
    /// "Check for updates" against the update server stand-in, with a transmitter stand-in as the
    /// device.
    /// </summary>
    [Collection("program")]
    public class CheckForUpdatesTests
    {
        /// <summary>
        /// Shared by every test in the "program" collection; xUnit runs those tests one after
        /// another, never in parallel.
        /// </summary>
        private readonly ProgramFixture program;

        public CheckForUpdatesTests(ProgramFixture program)
        {
            this.program = program;
        }

        private static Process UpdateServer(string options)
        {
            string folder = Directory.CreateDirectory(Path.Combine(StandIns.Work, "server")).FullName;
            // The file name carries the product and version the server offers, matching the
            // transmitter's --product 0x1234 and the 1.3.0 the tests expect.
            StandIns.Firmware(Path.Combine("server", "1234_1.3.0.crmx"), "crmx --transmitter --product 0x1234 --version 1.3.0");
            return StandIns.Start("update-server.py", "--firmware " + folder + " --cert "
                + Path.Combine(StandIns.Stubs, "bin", "update-server.pem") + " " + options);
        }

        private void Check(int n, string version, string serverOptions, string message, DialogResult answer)
        {
            Process tx = StandIns.Start("transmitter", n + " --mac 00:50:c2:00:02:" + n.ToString("x2")
                + " --label Check" + n + " --version " + version + " --product 0x1234");
            // The server runs inside the transmitter's lifetime, so the transmitter is running
            // before the server starts.
            StandIns.Running(tx, () => StandIns.Running(UpdateServer(serverOptions), () =>
            {
                User.Press(program, "Check" + n + "@10.201.0." + (n + 1) + " (" + version + ")", "button2");
                User.Answer(program, message, answer);
            }));
        }

        [Fact]
        public void NewerFirmwareIsDownloadedAndInstalled()
        {
            // Written out rather than using Check because this test also waits for the status and
            // the new version. The number 21 keeps the MAC, label and address apart from the other
            // tests.
            Process tx = StandIns.Start("transmitter", "21 --mac 00:50:c2:00:02:21 --label Older --version 1.0.0 --product 0x1234");
            StandIns.Running(tx, () => StandIns.Running(UpdateServer(""), () =>
            {
                User.Press(program, "Older@10.201.0.22 (1.0.0)", "button2");
                User.Answer(program, "Device firmware: 1.0.0\nLatest firmware: 1.3.0\n\nDo you wish to upgrade to the latest firmware?", DialogResult.Yes);
                User.WaitForStatus(program, "Update complete.", 60);
                User.Device(program, "Older@10.201.0.22 (1.3.0)");
            }));
        }

        [Fact]
        public void DeviceWithTheNewestFirmwareIsToldSo()
        {
            Check(22, "1.3.0", "", "This device already has the latest firmware.", DialogResult.OK);
        }

        [Fact]
        public void WithoutInternetTheCheckIsRefused()
        {
            Check(23, "1.0.0", "--offline", "Could not check for updates. Please check your Internet connection.", DialogResult.OK);
        }
    }
}
