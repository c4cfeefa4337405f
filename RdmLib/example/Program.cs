using System;
using System.IO;
using RdmLib;

namespace RdmUpload
{
    /// <summary>
    /// Example: updates the firmware of the RDM device on a serial port from a .dli file.
    /// Usage: RdmUpload.exe PORT FILE.dli
    /// </summary>
    class Program
    {
        /// <summary>
        /// Returns 2 for wrong usage, 1 for any failure and 0 only once the device has left its
        /// bootloader.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: RdmUpload.exe PORT FILE.dli");
                return 2;
            }
            // The file is read before the port is opened, so a missing file throws without
            // touching the port.
            byte[] firmware = File.ReadAllBytes(args[1]);
            if (!RdmProgrammer.OpenSerialPort(args[0], 5))
            {
                Console.WriteLine("Could not open " + args[0] + ".");
                return 1;
            }
            try
            {
                RdmProgrammer.UnMuteAll();
                if (!RdmProgrammer.PerformDiscovery())
                {
                    return Fail("No RDM device answered discovery.");
                }
                Console.WriteLine("Found device " + RdmProgrammer.GetCurrentUid() + ".");

                // Only an Error answer stops here; any answer other than Muted skips entering the
                // bootloader and goes straight to erasing.
                RdmProgrammer.MuteResponse mute = RdmProgrammer.MuteDevice();
                if (mute == RdmProgrammer.MuteResponse.Error)
                {
                    return Fail("The device did not answer the mute.");
                }
                if (mute == RdmProgrammer.MuteResponse.Muted)
                {
                    if (!RdmProgrammer.EnterBootloaderMode())
                    {
                        return Fail("The device did not enter its bootloader.");
                    }
                }
                Console.WriteLine("The device is in its bootloader.");

                if (!RdmProgrammer.EraseFlash())
                {
                    return Fail("Erasing the flash failed.");
                }
                Console.WriteLine("Flash erased.");

                // No newline here, so whatever is printed next continues this line.
                Console.Write("Uploading " + args[1]);
                if (!RdmProgrammer.UploadFirmware(firmware))
                {
                    return Fail("The upload failed.");
                }
                Console.WriteLine("Firmware uploaded.");

                if (!RdmProgrammer.ExitBootloader())
                {
                    return Fail("The device did not leave its bootloader.");
                }
                Console.WriteLine("The device left its bootloader and runs the new firmware.");
                return 0;
            }
            finally
            {
                // Runs on every return, including Fail and thrown exceptions, so the port is
                // always closed.
                RdmProgrammer.CloseSerialPort();
            }
        }

        static int Fail(string message)
        {
            Console.WriteLine(message);
            return 1;
        }
    }
}
