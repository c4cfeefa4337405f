using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using RdmLib;
using Ionic.Zip;

namespace Impostor
{
    public partial class UpdateForm
    {

        /// <summary>
        /// Runs one firmware upload on a worker thread. Every UI change goes through parent.Invoke
        /// because form controls may only be touched on the UI thread. Every path ends in
        /// StartScanning, since the scan loop exits while an upload runs. The (-1, -1) status pair
        /// clears updateRunning and resets the progress bar.
        /// </summary>
        private class SerialUploader
        {
            /// <summary>
            /// Payload bytes per packet on the bootloader paths. A stripped .dli image must be an
            /// exact multiple of it.
            /// </summary>
            private static int PACKET_LENGTH = 140;
            private SerialDevice device;
            private String firmwareFile;
            private UpdateForm parent;
            private MemoryStream memStream;
            private SerialPort serialPort;
            private bool uploadSuccessful = false;
            /// <summary>
            /// Keeps the file system from being formatted again when one archive holds several .dli
            /// entries, which would erase the files already uploaded.
            /// </summary>
            private bool hasFormattedFS = false;

            public SerialUploader(SerialDevice device, String firmwareFile, UpdateForm parent)
            {
                this.device = device;
                this.firmwareFile = firmwareFile;
                this.parent = parent;
            }

            /// <summary>
            /// Chip devices take a raw .cci file. All others take a password-protected zip whose
            /// .dli entries are uploaded in archive order, stopping at the first failure. An
            /// archive with no .dli entry leaves uploadSuccessful false and only restarts scanning.
            /// </summary>
            public void SerialUpdateFromZipFile()
            {
                if (device.isCrmxChip)
                {
                    // The extension is the only check. downloadFile saves chip firmware with .cci,
                    // so downloaded files pass here.
                    if (firmwareFile.EndsWith(".cci"))
                    {
                        uploadSuccessful = SerialUpdateFile(firmwareFile);
                        if (!uploadSuccessful)
                        {
                            // SerialUpdateFile creates serialPort before any step that can return
                            // false, so it is set here.
                            serialPort.Close();
                            MessageBox.Show("Failed to upload firmware.");

                            // Update status bar
                            parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new Object[] { -1, -1 });
                            parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel),
                                new Object[] { "Update failed." });
                        }
                    }
                    else
                    {
                        uploadSuccessful = false;

                        MessageBox.Show("Invalid firmware file.");

                        // Update status bar
                        parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new Object[] { -1, -1 });
                        parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel),
                            new Object[] { "Update failed." });
                    }
                }
                else
                {
                    using (ZipFile file = ZipFile.Read(firmwareFile))
                    {
                        // The archive password is the distributor and the product id as big-endian
                        // hex, so an archive built for another product fails with
                        // BadPasswordException. Example for a 32-bit id 0x10000101: GetBytes gives
                        // 01-01-00-10 on little-endian Windows, which reversed and joined is
                        // "10000101".
                        String distributor = BitConverter.ToString(
                            Utilities.ReverseArray(BitConverter.GetBytes(UpdateForm.distributor))).Replace("-", "");
                        String model = BitConverter.ToString(
                            Utilities.ReverseArray(BitConverter.GetBytes(device.ProductId))).Replace("-", "");
                        String password = distributor + model;
                        file.Password = password;
                        foreach (ZipEntry entry in file)
                        {
                            if (entry.FileName.EndsWith(".dli"))
                            {
                                try
                                {
                                    // A fresh stream per entry. SerialUpdateFile reads memStream,
                                    // so it must be filled before that call.
                                    memStream = new MemoryStream();
                                    entry.Extract(memStream);
                                    if (SerialUpdateFile(entry.FileName))
                                    {
                                        uploadSuccessful = true;
                                    }
                                    else
                                    {
                                        uploadSuccessful = false;
                                        // The failing branch may have used either RdmProgrammer or
                                        // serialPort, so both are closed.
                                        RdmProgrammer.CloseSerialPort();
                                        serialPort?.Close();

                                        MessageBox.Show("Failed to upload firmware.");

                                        // Update status bar
                                        parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new Object[] { -1, -1 });
                                        parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel),
                                            new Object[] { "Update failed." });

                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    uploadSuccessful = false;
                                    RdmProgrammer.CloseSerialPort();
                                    serialPort?.Close();

                                    // A bad password means the password derived from this product
                                    // id does not open the archive.
                                    MessageBox.Show(ex is BadPasswordException ? "Wrong firmware for selected product."
                                        : "Failed to upload firmware. " + ex.Message);

                                    parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel),
                                        new Object[] { "Searching for devices..." });
                                    parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new Object[] { -1, -1 });
                                    // This path returns early, so it restores the scanning label
                                    // and restarts the scan itself instead of reaching the code
                                    // below.
                                    parent.Invoke(new StartScanningDelegate(parent.StartScanning));

                                    return;
                                }
                            }
                        }
                    }
                }

                // Prevent status reporting in next periodic check
                if (uploadSuccessful)
                {
                    // The 0x1337 device is sent an RDM RESET_DEVICE after a successful upload. The
                    // port is opened again because SerialUpdateFile closed it.
                    if (device.ProductId == 0x1337)
                    {
                        RdmProgrammer.OpenSerialPort(device.ConnectedSerialPort, 100);
                        RdmProgrammer.Set(E120.RESET_DEVICE, new byte[0]);
                        RdmProgrammer.CloseSerialPort();
                    }
                    // Removing the device also drops it from foundSerialDevices, so the next scan
                    // adds it again with the version it now reports.
                    parent.Invoke(new RemoveDeviceDelegate(parent.RemoveDevice), new Object[] { device });

                    // Update status bar
                    parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new Object[] { -1, -1 });
                    parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel), new Object[] { "Update complete." });
                    parent.Invoke(new StartScanningDelegate(parent.StartScanning));
                }
                else
                {
                    parent.Invoke(new StartScanningDelegate(parent.StartScanning));
                }
            }

            /// <summary>
            /// Picks the transfer by device kind. Chip devices stream a file from disk, and 0x1337
            /// writes into the device file system over RDM. 0x1234 and 0x1235 flash through the RDM
            /// bootloader, and all others use the serial bootloader. Returns false on any failed
            /// step and when the port cannot be opened. For chip devices fileName is a disk path;
            /// otherwise it is the zip entry name and the data comes from memStream.
            /// </summary>
            private bool SerialUpdateFile(String fileName)
            {
                parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel),
                    new Object[] { "Establishing connection with device..." });

                if (device.isCrmxChip)
                {
                    serialPort = new SerialPort(device.ConnectedSerialPort);
                    serialPort.BaudRate = 115200;
                    serialPort.Parity = Parity.None;
                    serialPort.StopBits = StopBits.One;
                    serialPort.DataBits = 8;
                    // Bounds the wait for each packet acknowledgement to 5 s.
                    serialPort.ReadTimeout = 5000;

                    byte[] data = File.ReadAllBytes(fileName);

                    int index = 0;
                    // The header is a big-endian 16-bit packet size followed by packetSize + 2
                    // skipped bytes. Example: header bytes 0x00 0x40 give packetSize 64, and the
                    // first packet starts at index 68.
                    int packetSize = ((data[index++] << 8) | (data[index++]));
                    index += (packetSize + 2); // Skip the file name


                    if (TryOpenSerialPort(100))
                    {
                        while (index < data.Length)
                        {
                            // Each message is the 'f' command byte followed by one packet of
                            // packetSize bytes.
                            byte[] msg = new byte[1 + packetSize];
                            msg[0] = (byte)'f';
                            System.Array.Copy(data, index, msg, 1, packetSize);
                            serialPort.Write(msg, 0, msg.Length);

                            index += packetSize;

                            // Progress counts file bytes, including the skipped header.
                            parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus),
                                  new Object[] { data.Length, index });

                            char response = '0';
                            try
                            {
                                response = (char)serialPort.ReadChar();
                            }
                            catch (Exception e)
                            {
                                // A timeout after the last packet is taken as success. A timeout
                                // earlier leaves response '0' and fails the upload.
                                if (index >= data.Length)
                                {
                                    response = '1';
                                }
                            }
                            if (response != '1')
                            {
                                return false;
                            }
                        }

                        serialPort.Close();

                        return true;
                    }
                }
                else if (device.ProductId == 0x1337)
                {
                    if (RdmProgrammer.OpenSerialPort(device.ConnectedSerialPort, 100))
                    {
                        // The scan left RdmProgrammer addressing the last port it searched.
                        RdmProgrammer.UnMuteAll();
                        RdmProgrammer.PerformDiscovery();
                        // Shadows the class-wide 140 inside this branch only; file-system data
                        // goes in packets of at most 128 bytes.
                        int PACKET_LENGTH = 128;

                        if (!hasFormattedFS)
                        {
                            // Formatting happens once per uploader, before the first file is
                            // written.
                            if (!RdmProgrammer.Set(E120.LR_FS_MKFS, new byte[0]))
                            {
                                return false;
                            }
                            hasFormattedFS = true;
                        }

                        // Data is written under a temporary name and renamed only after the close
                        // succeeds, so the final name appears only for a complete file.
                        if (!RdmProgrammer.Set(E120.LR_FS_OPEN_FILE, "dlifile.tmp".ToCharArray()))
                        {
                            return false;
                        }

                        // GetBuffer returns the whole internal buffer, which can be longer than
                        // Length, so only Length bytes are copied.
                        byte[] dliFile = memStream.GetBuffer();
                        byte[] dliData = new byte[memStream.Length];
                        Array.Copy(dliFile, 0, dliData, 0, memStream.Length);

                        // Example: 300 bytes give 3 packets of 128, 128 and 44 bytes.
                        int numOfPackets = (int)Math.Ceiling((double)memStream.Length / PACKET_LENGTH);
                        int currentBytesLeft = (int)memStream.Length;
                        int packetSize = PACKET_LENGTH;
                        bool mightHaveError = false;
                        for (int i = 0; i < numOfPackets; i++)
                        {
                            // Exactly 128 bytes remain only on the last packet of a length that is
                            // a nonzero multiple of 128.
                            if (currentBytesLeft == PACKET_LENGTH)
                            {
                                mightHaveError = true;
                            }
                            // Only the last packet shrinks, so offsets of i * PACKET_LENGTH stay
                            // correct for every packet.
                            if (currentBytesLeft < PACKET_LENGTH)
                            {
                                packetSize = currentBytesLeft;
                            }
                            byte[] bytesToUpload = new byte[packetSize];
                            Array.Copy(dliData, i * PACKET_LENGTH, bytesToUpload, 0, packetSize);
                            if (!RdmProgrammer.Set(E120.LR_FS_DATA, bytesToUpload))
                            {
                                // A failed data packet is retried once after 325 ms, and a second
                                // failure aborts the upload.
                                Thread.Sleep(325);
                                if (!RdmProgrammer.Set(E120.LR_FS_DATA, bytesToUpload))
                                {
                                    return false;
                                }
                            }
                            currentBytesLeft -= packetSize;

                            parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus),
                                new Object[] { (int)memStream.Length, (int)(memStream.Length - currentBytesLeft) });

                        }
                        // When no packet was shorter than 128 bytes, an empty LR_FS_DATA follows.
                        // Its result is not checked.
                        if (mightHaveError)
                        {
                            RdmProgrammer.Set(E120.LR_FS_DATA, new byte[0]);
                        }

                        if (!RdmProgrammer.Set(E120.LR_FS_CLOSE_FILE, new byte[0]))
                        {
                            return false;
                        }

                        if (!RdmProgrammer.Set(E120.LR_FS_RENAME_FROM, "dlifile.tmp".ToCharArray()))
                        {
                            return false;
                        }
                        // The final file name is the zip entry name.
                        if (!RdmProgrammer.Set(E120.LR_FS_RENAME_TO, fileName.ToCharArray()))
                        {
                            return false;
                        }

                        RdmProgrammer.CloseSerialPort();
                        return true;
                    }
                }
                else if (device.ProductId == 0x1234 || device.ProductId == 0x1235)
                {
                    if (RdmProgrammer.OpenSerialPort(device.ConnectedSerialPort, 100))
                    {
                        RdmProgrammer.UnMuteAll();
                        RdmProgrammer.PerformDiscovery();
                        // Error aborts the upload. Muted switches the device into its bootloader
                        // first, and any other response goes straight on.
                        RdmProgrammer.MuteResponse muteResponse = RdmProgrammer.MuteDevice();
                        if (muteResponse == RdmProgrammer.MuteResponse.Error)
                        {
                            return false;
                        }
                        else if (muteResponse == RdmProgrammer.MuteResponse.Muted)
                        {
                            if (!RdmProgrammer.EnterBootloaderMode())
                            {
                                return false;
                            }
                        }

                        byte[] dliFile = memStream.GetBuffer();
                        // Only the first Length bytes of the buffer are data. The first 8 bytes of
                        // the .dli are then dropped and never sent.
                        dliFile = Utilities.SubArray(dliFile, 0, (int)memStream.Length);
                        byte[] dliFile2 = new byte[dliFile.Length - 8];
                        Array.Copy(dliFile, 8, dliFile2, 0, dliFile2.Length);
                        dliFile = dliFile2;

                        if (!RdmProgrammer.EraseFlash())
                        {
                            return false;
                        }

                        // The remaining image must be a whole number of 140-byte packets, or the
                        // upload stops before any packet is sent. Example: 2800 bytes give 20
                        // packets, while 2810 bytes fail.
                        int numOfPackets = (int)Math.Ceiling((double)dliFile.Length / PACKET_LENGTH);
                        if ((numOfPackets * PACKET_LENGTH) != dliFile.Length)
                        {
                            return false;
                        }

                        for (int i = 0; i < numOfPackets; i++)
                        {
                            // Progress counts 141 bytes per packet, the payload plus one command
                            // byte, and is reported before each packet is sent. Example: 20
                            // packets show a total of 2820.
                            parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus),
                                new Object[] { numOfPackets * (PACKET_LENGTH + 1),
                                    (1 + i) * (PACKET_LENGTH + 1) });
                            if (!RdmProgrammer.UploadBytes(dliFile, (i * PACKET_LENGTH), PACKET_LENGTH))
                            {
                                return false;
                            }
                        }
                        if (!RdmProgrammer.ExitBootloader())
                        {
                            return false;
                        }

                        RdmProgrammer.CloseSerialPort();
                        return true;
                    }
                }
                else
                {
                    // This bootloader path uses two stop bits, unlike the one stop bit on the chip
                    // path.
                    serialPort = new SerialPort(device.ConnectedSerialPort);
                    serialPort.BaudRate = 115200;
                    serialPort.Parity = Parity.None;
                    serialPort.StopBits = StopBits.Two;
                    serialPort.DataBits = 8;
                    serialPort.ReadTimeout = 5000;
                    if (TryOpenSerialPort(100))
                    {
                        byte[] dliFile = memStream.GetBuffer();
                        dliFile = Utilities.SubArray(dliFile, 0, (int)memStream.Length);
                        byte[] dliFile2 = new byte[dliFile.Length - 8];
                        Array.Copy(dliFile, 8, dliFile2, 0, dliFile2.Length);
                        dliFile = dliFile2;

                        // Same whole-packet rule as the RDM bootloader path: 2800 bytes pass, 2810
                        // bytes fail.
                        int numOfPackets = (int)Math.Ceiling((double)dliFile.Length / PACKET_LENGTH);
                        if ((numOfPackets * PACKET_LENGTH) != dliFile.Length)
                        {
                            return false;
                        }
                        // 0x65 is sent once before the packets and one reply character is read and
                        // ignored. A timeout there throws out of this method.
                        serialPort.Write(new byte[] { 0x65 }, 0, 1);
                        serialPort.ReadChar();

                        for (int i = 0; i < numOfPackets; i++)
                        {
                            parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus),
                                new Object[] { numOfPackets * (PACKET_LENGTH + 1),
                                (1 + i) * (PACKET_LENGTH + 1) });
                            byte[] packet = new byte[PACKET_LENGTH];
                            Array.Copy(dliFile, (i * PACKET_LENGTH), packet, 0, PACKET_LENGTH);
                            if (!UploadBytes(packet))
                            {
                                return false;
                            }
                        }

                        serialPort.Close();

                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Sends 'f' plus one packet. Only a '1' reply counts as success, and any exception,
            /// including a read timeout, returns false.
            /// </summary>
            private bool UploadBytes(byte[] bytesToUpload)
            {
                try
                {
                    bytesToUpload = Utilities.Add((byte)'f', bytesToUpload);
                    serialPort.Write(bytesToUpload, 0, bytesToUpload.Length);

                    char response = (char)serialPort.ReadChar();
                    if (response == '1')
                    {
                        return true;
                    }
                    return false;
                }
                catch (Exception e)
                {
                    return false;
                }
            }

            /// <summary>
            /// Makes at most retries attempts, one recursion level each; 0 returns false without
            /// trying. Sleep(0) only yields the time slice, so all attempts can pass almost at
            /// once.
            /// </summary>
            private bool TryOpenSerialPort(int retries)
            {
                if (retries == 0)
                {
                    return false;
                }
                else
                {
                    try
                    {
                        serialPort.Open();
                        return true;
                    }
                    catch (Exception e)
                    {
                        Thread.Sleep(0);
                        return TryOpenSerialPort(retries - 1);
                    }
                }
            }
        }
    }
}
