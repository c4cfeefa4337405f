using System;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace Impostor.Tests
{
    /// <summary>
    /// The four serial device stand-ins, one port each, for the whole collection.
    /// </summary>
    public class SerialDevices : IDisposable
    {
        private readonly Process[] devices;

        public SerialDevices()
        {
            devices = new[]
            {
                StandIns.Start("serial-device.py", "classic /dev/ttyUSB0 --version 1.2.3 --serial NOVARX0001"),
                StandIns.Start("serial-device.py", "chip /dev/ttyUSB1 --version 1.0.0.1 --serial CHIP0001"),
                StandIns.Start("serial-device.py", "dali /dev/ttyUSB2 --version 1.1.1 --uid 2"),
                StandIns.Start("serial-device.py", "proxy /dev/ttyUSB3 --version 3.0.1 --uid 3"),
            };
        }

        public Process NovaRx
        {
            get { return devices[0]; }
        }

        public void Dispose()
        {
            foreach (Process device in devices)
            {
                StandIns.Stop(device);
            }
        }
    }

    /// <summary>
    /// Shares one ProgramFixture with the other "program" classes, and xUnit runs the tests of one
    /// collection one at a time.
    /// </summary>
    [Collection("program")]
    public class SerialDeviceTests : IClassFixture<SerialDevices>
    {
        private readonly ProgramFixture program;
        private readonly SerialDevices devices;

        public SerialDeviceTests(ProgramFixture program, SerialDevices devices)
        {
            this.program = program;
            this.devices = devices;
        }

        [Fact]
        public void ADeviceAppearsAndAStoppedOneLeavesTheList()
        {
            // Uses /dev/ttyUSB4, which the fixture leaves free; product 0x10000101 is listed as
            // Nova TX.
            Process device = StandIns.Start("serial-device.py", "classic /dev/ttyUSB4 --product 0x10000101 --version 4.5.6 --serial NOVATX0001");
            StandIns.Running(device, () => User.Device(program, "Nova TX (4.5.6)"));
            // Checked after Running returns, the point at which the test expects the device to
            // have stopped.
            User.WaitUntilGone(program, "Nova TX (4.5.6)");
        }

        /// <summary>
        /// product is a name prefix such as "Nova RX (", so any current version matches, while
        /// updated names the new version.
        /// </summary>
        private void Update(string product, string file, string updated)
        {
            User.ChooseFirmware(program, product, file);
            User.WaitForStatus(program, "Update complete.", 120);
            User.Device(program, updated);
        }

        [Fact]
        public void ClassicProductIsUpdatedFromCrmx()
        {
            Update("Nova RX (", StandIns.Firmware("novarx.crmx", "crmx --product 0x10000102 --version 2.3.4"), "Nova RX (2.3.4)");
        }

        [Fact]
        public void CrmxChipIsUpdatedFromCci()
        {
            Update("CRMXchip DMX (", StandIns.Firmware("chip.cci", "cci --version 1.0.2.7"), "CRMXchip DMX (1.0.2.7)");
        }

        [Fact]
        public void DaliInterfaceIsUpdatedThroughItsBootloader()
        {
            Update("DALI Interface (", StandIns.Firmware("dali.crmx", "crmx --product 0x1235 --version 1.2.0"), "DALI Interface (1.2.0)");
        }

        [Fact]
        public void OemProxyIsUpdatedThroughItsFileSystem()
        {
            Update("OEM Proxy (", StandIns.Firmware("proxy.crmx", "crmx --product 0x1337 --version 3.1.0 --packets 6"), "OEM Proxy (3.1.0)");
        }

        [Fact]
        public void ADeviceFoundAgainWhileAnUpdateWaitsForTheScanLeavesTheWindowAnswering()
        {
            // The Nova RX (the last port the scan reaches) stops answering and leaves the list,
            // then answers again while the program waits for the scan before it updates the chip.
            string novaRx = User.Device(program, "Nova RX (").ToString();
            StandIns.Signal(devices.NovaRx, "STOP");
            User.WaitUntilGone(program, novaRx);
            StandIns.Signal(devices.NovaRx, "CONT");
            // The next search starts a second after the list changed.
            System.Threading.Thread.Sleep(2000);
            User.ChooseFirmware(program, "CRMXchip DMX (", StandIns.Firmware("chip.cci", "cci --version 1.0.2.8"));
            // The empty delegate completes only once the UI thread pumps messages, so a blocked
            // window fails within 60 seconds.
            Assert.True(program.Window.BeginInvoke(new Action(() => { })).AsyncWaitHandle.WaitOne(60000),
                "The window stopped answering.");
            // The chip's new version ends the update; the status may still say the last update's
            // "Update complete.", and a test that starts before this update ends would start a second.
            User.Device(program, "CRMXchip DMX (1.0.2.8)");
            // This string was captured before STOP, so the same Nova RX must be listed again.
            User.Device(program, novaRx);
        }

        [Fact]
        public void ChipThatTakesNoPacketFailsAndItsPortIsFreed()
        {
            Process chip = StandIns.Start("serial-device.py", "chip /dev/ttyUSB5 --version 2.0.0.0 --serial CHIP0005");
            StandIns.Running(chip, () =>
            {
                // The /proc fd links show the resolved target, so the check compares against
                // readlink's result rather than the /dev name.
                string port = StandIns.Output("readlink", "/dev/ttyUSB5").Trim();
                string file = StandIns.Firmware("chip64.cci", "cci --version 2.0.0.1 --packet-size 64");
                User.ChooseFirmware(program, "CRMXchip DMX (2.0.0.0)", file);
                User.Answer(program, "Failed to upload firmware.", DialogResult.OK);
                // The program runs in this process, so its open files appear under this process
                // id. The trailing newline keeps /dev/pts/1 from matching /dev/pts/10.
                Wait.For(() => !StandIns.Output("ls", "-l /proc/" + Process.GetCurrentProcess().Id + "/fd")
                    .Contains("-> " + port + "\n"), 60);
            });
            User.WaitUntilGone(program, "CRMXchip DMX (2.0.0.0)");
        }

        [Fact]
        public void FirmwareForAnotherProductIsRefused()
        {
            string file = StandIns.Firmware("novatx.crmx", "crmx --product 0x10000101 --version 9.9.9");
            User.ChooseFirmware(program, "DALI Interface (", file);
            User.Answer(program, "Wrong firmware for selected product.", DialogResult.OK);
            User.WaitForStatus(program, "Searching for devices...", 30);
        }

        [Fact]
        public void CrmxFileForACrmxChipIsRefused()
        {
            // Unlike a product mismatch, this ends with "Update failed." rather than a return to
            // searching.
            string file = StandIns.Firmware("chip.crmx", "crmx --product 0x325421F1 --version 9.9.9");
            User.ChooseFirmware(program, "CRMXchip DMX (", file);
            User.Answer(program, "Invalid firmware file.", DialogResult.OK);
            User.WaitForStatus(program, "Update failed.", 30);
        }
    }
}
