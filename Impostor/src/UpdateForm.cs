using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Net;
using System.IO;
using System.Windows.Forms;
using Lesnikowski.FTP.Client;
using RdmLib;
using Ionic.Zip;

namespace Impostor
{
    public partial class UpdateForm : Form
    {
        /// <summary>
        /// Set while a serial upload runs. The scan loop exits once it is true and skips removing
        /// stale devices. UpdateStatus clears it on (-1, -1) and (0, 0).
        /// </summary>
        private bool updateRunning = false;
        private const int DISTRIBUTOR = 0;
        /// <summary>
        /// Static so that SerialUploader can build the archive password from it.
        /// </summary>
        private static int distributor;
        /// <summary>
        /// Ids in this list use the chip protocol: four reversed version bytes, a 16-byte serial
        /// number, .cci firmware and the chip upload path.
        /// </summary>
        private List<UInt32> crmxChipProducts = new List<uint>();
        /// <summary>
        /// Maps product id to display label. The serial scan lists no device whose id is missing
        /// here, and the RDM scan skips it.
        /// </summary>
        private Dictionary<UInt32, String> serialProducts = new Dictionary<UInt32, String>();
        /// <summary>
        /// Keyed by serial number, or by RDM UID for devices found over RDM.
        /// </summary>
        private Dictionary<String, SerialDevice> foundSerialDevices = new Dictionary<String, SerialDevice>();
        private Thread scanThread;
        /// <summary>
        /// Cleared when the form closes, which ends the scan loop after its current pass.
        /// </summary>
        private bool scanRunning = true;

        public UpdateForm()
        {
            InitializeComponent();
            // The dictionaries are filled before the scan thread starts because the scan looks up
            // every product id in them.
            PopulateDictionary();
            Transport.Instance.Parent = this;
            Transport.Instance.Initialize();

            scanThread = new Thread(ScanForSerialDevices);
            scanThread.Start();
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so each id may appear only once in
        /// serialProducts, though labels may repeat.
        /// </summary>
        private void PopulateDictionary()
        {
            serialProducts.Add(0x10000101, "Nova TX");
            serialProducts.Add(0x10000102, "Nova RX");
            serialProducts.Add(0x10000111, "OEM TX");
            serialProducts.Add(0x10000112, "OEM RX");
            serialProducts.Add(0x10000113, "OEM RX");
            serialProducts.Add(0x10000202, "Nova RX RDM");
            serialProducts.Add(0x10000212, "OEM RX RDM");
            serialProducts.Add(0x10000302, "Outdoor RX");
            serialProducts.Add(0x10000303, "Slim RX");
            serialProducts.Add(0x10000306, "OEM DMX FX");
            serialProducts.Add(0x10000307, "OEM RDM FX");
            serialProducts.Add(0x1000030A, "OEM DMX FX");
            serialProducts.Add(0x325421F1, "CRMXchip DMX");
            serialProducts.Add(0x335421F1, "CRMXchip DMX");
            serialProducts.Add(0x010020F1, "TiMo RX RDM");
            serialProducts.Add(0x020020F1, "TiMo FX RDM");
            serialProducts.Add(0x000040F1, "TimoTwo FX RDM");
            serialProducts.Add(0x000050F1, "MoonLite");
            serialProducts.Add(0x020120F1, "Pluggy RX");
            serialProducts.Add(0x010120F1, "Pluggy FX");
            serialProducts.Add(0x000032F1, "OEM RX RDM rev B");
            serialProducts.Add(0x010032F1, "OEM RX rev B");
            serialProducts.Add(0x020032F1, "OEM TX rev B");
            serialProducts.Add(0x030032F1, "OEM DMX FX rev B");
            serialProducts.Add(0x000031F1, "Nova RX RDM rev B");
            serialProducts.Add(0x010031F1, "Slim RX rev B");
            serialProducts.Add(0x020031F1, "Outdoor RX rev B");
            serialProducts.Add(0x030031F1, "Nova TX rev B");
            serialProducts.Add(0x040031F1, "Nova RX rev B");
            serialProducts.Add(0x000030F1, "Nova USB TX");
            serialProducts.Add(0x00001234, "DALI Interface");
            serialProducts.Add(0x00001235, "DALI Interface");
            serialProducts.Add(0x00001337, "OEM Proxy");

            crmxChipProducts.Add(0x325421F1);
            crmxChipProducts.Add(0x335421F1);
            crmxChipProducts.Add(0x020020F1);
            crmxChipProducts.Add(0x010020F1);
            crmxChipProducts.Add(0x000030F1);
            crmxChipProducts.Add(0x000040F1);
            crmxChipProducts.Add(0x000050F1);
            crmxChipProducts.Add(0x020120F1);
            crmxChipProducts.Add(0x010120F1);
            crmxChipProducts.Add(0x000032F1);
            crmxChipProducts.Add(0x010032F1);
            crmxChipProducts.Add(0x020032F1);
            crmxChipProducts.Add(0x030032F1);
            crmxChipProducts.Add(0x000031F1);
            crmxChipProducts.Add(0x010031F1);
            crmxChipProducts.Add(0x020031F1);
            crmxChipProducts.Add(0x030031F1);
            crmxChipProducts.Add(0x040031F1);
        }

        // The UpdateForm(List<Transmitter>) constructor creates an update form pre-filled with the given transmitters.
        public UpdateForm(List<Transmitter> transmitters)
        {
            InitializeComponent();
            PopulateDictionary();

            foreach (Transmitter device in transmitters) {
                comboBox1.Items.Add(device);
            }

            if (comboBox1.Items.Count > 0) {
                comboBox1.SelectedIndex = 0;
            }

            scanThread = new Thread(ScanForSerialDevices);
            scanThread.Start();
        }

        public delegate void AddTransmitterDelegate(Transmitter device);
        public delegate void RemoveTransmitterDelegate(Transmitter device);

        // Adds and removes a transmitter to/from the combo box.
        public void AddTransmitter(Transmitter device)
        {
            comboBox1.Items.Add(device);
            // The first item added becomes the selection, so SelectedItem is set whenever the list
            // is not empty.
            if (comboBox1.Items.Count == 1)
            {
                comboBox1.SelectedIndex = 0;
            }
        }

        public void RemoveTransmitter(Transmitter device)
        {
            Transport.Instance.RemoveTransmitter(device);
            comboBox1.Items.Remove(device);
            // When a single item remains it is selected again.
            if (comboBox1.Items.Count == 1)
            {
                comboBox1.SelectedIndex = 0;
            }
        }

        public delegate void AddDeviceDelegate(SerialDevice device);
        public delegate void RemoveDeviceDelegate(SerialDevice device);

        // Adds and removes a serial device to/from the combo box.
        public void AddDevice(SerialDevice device)
        {
            comboBox1.Items.Add(device);
            if (comboBox1.Items.Count == 1)
            {
                comboBox1.SelectedIndex = 0;
            }
        }

        public void RemoveDevice(SerialDevice device)
        {
            // Dropping the key lets a later scan add the same device again as new.
            foundSerialDevices.Remove(device.SerialNumber);
            comboBox1.Items.Remove(device);
            if (comboBox1.Items.Count == 1)
            {
                comboBox1.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Any exception while opening the stream counts as offline. No data is read.
        /// </summary>
        private bool hasInternet()
        {
            try
            {
                using (var client = new WebClient())
                {
                    using (var stream = client.OpenRead("http://www.google.com"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each pass probes every serial port with the serial command set and then over RDM, then
        /// drops devices not seen during the pass. It runs until the form closes or an upload
        /// starts; StartScanning starts a new thread afterwards.
        /// </summary>
        private void ScanForSerialDevices()
        {
            while (scanRunning && !updateRunning)
            {
                // Taken before the pass. Any device not refreshed during the pass keeps an older
                // LastSeen and is removed below.
                long currentTime = Utilities.GetCurrentUnixTime();

                foreach (String portName in SerialPort.GetPortNames())
                {
                    bool devFound = false;
                    SerialPort serialPort = new SerialPort(portName);
                    serialPort.BaudRate = 115200;
                    serialPort.Parity = Parity.None;
                    serialPort.StopBits = StopBits.Two;
                    serialPort.DataBits = 8;
                    // 1 s per read. A silent port falls through to the bootloader wake sequence.
                    serialPort.ReadTimeout = 1000;

                    try
                    {
                        byte[] bytesReceived = new byte[0];
                        serialPort.Open();
                        // 0x2D is the probe, and a device answers '+'.
                        serialPort.Write(new byte[] { 0x2D }, 0, 1);
                        char firstByteRead = '\0';
                        try
                        {
                            firstByteRead = (char)serialPort.ReadChar();
                        }
                        catch (Exception)
                        {
                            // With no reply at 115200 8N2, the port is reopened at 250000 for the
                            // bootloader wake sequence and then probed again at 115200 8N1. A
                            // timeout on that second probe throws to the outer catch, and the port
                            // goes on to the RDM probe.
                            serialPort.Close();

                            // Try the CRMX bootloader
                            serialPort = new SerialPort(portName);
                            serialPort.BaudRate = 250000;
                            serialPort.Parity = Parity.None;
                            serialPort.StopBits = StopBits.Two;
                            serialPort.DataBits = 8;
                            serialPort.ReadTimeout = 1000;
                            serialPort.Open();

                            // Send a break that can be seen at 115200 (single byte)
                            serialPort.BreakState = true;
                            Thread.Sleep(1);
                            serialPort.BreakState = false;
                            Thread.Sleep(5);

                            // Send a break that can be seen at 250000 (one byte)
                            serialPort.BreakState = true;
                            Thread.Sleep(1);
                            serialPort.BreakState = false;
                            Thread.Sleep(1);

                            // Send a DMX signal to keep the device in the bootloader
                            byte[] dmxMessage = new byte[513];
                            // The 513 bytes are one start code and 512 slots. Only the leading
                            // bytes are set and the rest stay zero.
                            byte[] dmxMessageStart = new byte[] { 0x91, 0x4C, 0x55, 0xB0, 0x07, 0xC0, 0xDE };
                            for (int i = 0; i < dmxMessageStart.Length; i++)
                            {
                                dmxMessage[i] = dmxMessageStart[i];
                            }
                            serialPort.Write(dmxMessage, 0, dmxMessage.Length);

                            Thread.Sleep(30);

                            // Send a break that can be seen at 250000 (one byte)
                            serialPort.BreakState = true;
                            Thread.Sleep(1);
                            serialPort.BreakState = false;
                            Thread.Sleep(1);

                            serialPort.Close();
                            Thread.Sleep(10);

                            // Talk 115200 8n1 to the device
                            serialPort = new SerialPort(portName);
                            serialPort.BaudRate = 115200;
                            serialPort.Parity = Parity.None;
                            serialPort.StopBits = StopBits.One;
                            serialPort.DataBits = 8;
                            serialPort.ReadTimeout = 1000;
                            serialPort.Open();
                            serialPort.Write(new byte[] { 0x2D }, 0, 1);
                            firstByteRead = (char)serialPort.ReadChar();
                        }
                        if (firstByteRead == '+')
                        { // It's us
                            // 0x3F asks for the 4-byte product id, which is read little-endian.
                            serialPort.Write(new byte[] { 0x3F }, 0, 1);
                            bytesReceived = this.SerialPortReadWrapper(ref serialPort, 4);
                            UInt32 productId = BitConverter.ToUInt32(bytesReceived, 0);
                            if (serialProducts.ContainsKey(productId))
                            {
                                // 0x76 asks for 4 version bytes. Chip products use all four,
                                // reversed; others drop the first byte and reverse the next three.
                                // Example: non-chip bytes 00 03 02 01 give "1.2.3".
                                serialPort.Write(new byte[] { 0x76 }, 0, 1);
                                bytesReceived = this.SerialPortReadWrapper(ref serialPort, 4);

                                // Chip version is sent in the opposite byte order of the software version
                                if (crmxChipProducts.Contains(productId))
                                {
                                    bytesReceived = Utilities.ReverseArray(bytesReceived);
                                }
                                else
                                {
                                    bytesReceived = Utilities.ReverseArray(Utilities.SubArray(bytesReceived, 1, 3));
                                }

                                String firmwareVersion = Utilities.ArrayToSeparatedString(bytesReceived, '.');
                                // Only a three-part version can match, so this applies to non-chip
                                // products.
                                if (firmwareVersion == "255.255.255")
                                {
                                    firmwareVersion = "No firmware";
                                }
                                String label = serialProducts[productId] + " (" + firmwareVersion + ")";
                                // 0x6E asks for the serial number, which becomes the device key:
                                // 16 bytes from chip products and 14 from others.
                                serialPort.Write(new byte[] { 0x6E }, 0, 1);
                                if (crmxChipProducts.Contains(productId))
                                {
                                    bytesReceived = this.SerialPortReadWrapper(ref serialPort, 16);
                                }
                                else
                                {
                                    bytesReceived = this.SerialPortReadWrapper(ref serialPort, 14);
                                }
                                String serialNumber = Utilities.ArrayToString(bytesReceived);
                                // A known device only has LastSeen refreshed. devFound stays
                                // false, so the RDM probe below also runs on this port.
                                if (foundSerialDevices.ContainsKey(serialNumber))
                                {
                                    foundSerialDevices[serialNumber].LastSeen = Utilities.GetCurrentUnixTime();
                                }
                                else
                                {
                                    SerialDevice device = new SerialDevice(firmwareVersion, portName, productId, label, serialNumber);
                                    device.isCrmxChip = crmxChipProducts.Contains(productId);
                                    device.LastSeen = Utilities.GetCurrentUnixTime();
                                    foundSerialDevices.Add(serialNumber, device);
                                    this.Invoke(new AddDeviceDelegate(this.AddDevice), new Object[] { device });
                                    devFound = true;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                    }
                    finally
                    {
                        // The port is closed on every outcome, with a 500 ms pause per port before
                        // the next probe.
                        serialPort.Close();
                        Thread.Sleep(500);
                    }

                    if (!devFound)
                    {
                        try
                        {
                            RdmProgrammer.OpenSerialPort(portName, 5);
                            RdmProgrammer.UnMuteAll();

                            if (RdmProgrammer.PerformDiscovery())
                            {
                                RdmProgrammer.MuteResponse muteResponse = RdmProgrammer.MuteDevice();
                                // Devices answering from their bootloader are listed too.
                                if (muteResponse == RdmProgrammer.MuteResponse.Muted ||
                                    muteResponse == RdmProgrammer.MuteResponse.MutedAsBootloader)
                                {
                                    UInt16 productId = 0;
                                    String firmwareString = "N/A";

                                    RdmResponse resp = RdmProgrammer.Get(E120.LR_DEVICE_INFO);
                                    // A 4-byte LR_DEVICE_INFO reply with the expected bytes marks
                                    // product 0x1337. A 4-byte reply with other bytes leaves
                                    // productId 0, whose label lookup below throws and skips the
                                    // device.
                                    if(resp != null && resp.ParameterDataLength == 4)
                                    {
                                        if (resp.ParameterData[0] == 0x4C && resp.ParameterData[1] == 0x55 &&
                                            resp.ParameterData[2] == 0x13 && resp.ParameterData[3] == 0x37)
                                        {
                                            productId = 0x1337;
                                            resp = RdmProgrammer.Get(E120.SOFTWARE_VERSION_LABEL);
                                            if(resp != null) {
                                                firmwareString = new String(resp.ParameterData
                                                    .Select(Convert.ToChar).ToArray()).Trim();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        resp = RdmProgrammer.GetDeviceInfo();
                                        // The model id is device info bytes 2 and 3, big-endian.
                                        productId = (UInt16)((resp.ParameterData[2] << 8) | resp.ParameterData[3]);

                                        if (productId == 0x1234 || productId == 0x1235)
                                        {
                                            // Both ids are stored as 0x1235, so they share one
                                            // serialProducts entry.
                                            productId = 0x1235;

                                            // Version bytes are read only from a Muted reply. A
                                            // bootloader reply keeps "N/A".
                                            if (muteResponse == RdmProgrammer.MuteResponse.Muted)
                                            {
                                                firmwareString = String.Format("{0}.{1}.{2}",
                                                    resp.ParameterData[7], resp.ParameterData[8], resp.ParameterData[9]);
                                            }
                                        }
                                    }

                                    // RDM devices are keyed by their UID.
                                    if (foundSerialDevices.ContainsKey(RdmProgrammer.GetCurrentUid()))
                                    {
                                        foundSerialDevices[RdmProgrammer.GetCurrentUid()].LastSeen =
                                            Utilities.GetCurrentUnixTime();
                                    }
                                    else
                                    {
                                        // A product id missing from serialProducts throws
                                        // KeyNotFoundException here, and the catch below skips the
                                        // device.
                                        String label = serialProducts[productId] + " (" + firmwareString + ")";
                                        SerialDevice device = new SerialDevice(firmwareString, portName, productId,
                                            label, RdmProgrammer.GetCurrentUid());
                                        device.LastSeen = Utilities.GetCurrentUnixTime();
                                        foundSerialDevices.Add(RdmProgrammer.GetCurrentUid(), device);
                                        this.Invoke(new AddDeviceDelegate(this.AddDevice), new Object[] { device });
                                        devFound = true;
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            // Always closes the RDM port so the next port starts from a closed
                            // programmer.
                            RdmProgrammer.CloseSerialPort();
                        }
                    }
                }

                // If there is no update going on and devices are already found, remove them if they
                // haven't been seen for a while.
                if (!updateRunning)
                {
                    // Keys are collected first because RemoveDevice deletes from
                    // foundSerialDevices, and changing a Dictionary while enumerating it throws.
                    List<String> devicesToRemove = new List<String>();
                    foreach (String deviceId in foundSerialDevices.Keys)
                    {
                        if (foundSerialDevices[deviceId].LastSeen < currentTime)
                        {
                            devicesToRemove.Add(deviceId);
                        }
                    }
                    foreach (String deviceId in devicesToRemove)
                    {
                        SerialDevice device = foundSerialDevices[deviceId];
                        try
                        {
                            // Invoke fails once the form is disposed, and such errors are ignored.
                            this.Invoke(new RemoveDeviceDelegate(this.RemoveDevice), new Object[] { device });
                        }
                        catch (Exception)
                        {
                        }
                    }
                    devicesToRemove.Clear();
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Returns exactly bytesToRead bytes, recursing until the count is met. Read returns at
        /// least one byte or throws TimeoutException after ReadTimeout, which passes to the caller.
        /// Example: a 16-byte request answered with 10 and then 6 bytes recurses once for 6 and
        /// stops at 0.
        /// </summary>
        private byte[] SerialPortReadWrapper(ref SerialPort portToReadFrom, UInt16 bytesToRead)
        {
            if (bytesToRead < 1)
            {
                return new byte[0];
            }

            try
            {
                // Step 1: Initialize a byte array with len = bytesToRead.
                byte[] bytesRead = new byte[bytesToRead];

                // Step 2: Read the bytes that are available.
                int actuallyRead = portToReadFrom.Read(bytesRead, 0, bytesToRead); // Blocking

                // Step 3: Shrink the bytesRead array into an array representing only received data.
                bytesRead = Utilities.SubArray(bytesRead, 0, actuallyRead);

                // Step 4: Read the remaining byte or bytes (recursive method) and merge them with the main
                // array bytesRead.
                int ignoredInt = 0;
                return Utilities.MergeArrays(bytesRead,
                    SerialPortReadWrapper(ref portToReadFrom, (UInt16)(bytesToRead - actuallyRead)), ref ignoredInt);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Cleared first so a cancelled dialog leaves an empty name and nothing is uploaded.
            openFileDialog1.FileName = "";
            openFileDialog1.Filter = "CRMX Firmware files (*.crmx;*.cci)|*.crmx;*.cci";
            openFileDialog1.CheckFileExists = true;
            openFileDialog1.ShowDialog();

            String filename = openFileDialog1.FileName;
            if (filename != "" && comboBox1.Items.Count > 0)
            {
                Object device = comboBox1.SelectedItem;
                if (device is Transmitter)
                {
                    // Transmitter uploads do not wait for the serial scan.
                    FtpUploader uploader = new FtpUploader((Transmitter)device, filename, this);
                    Thread t = new Thread(uploader.FtpUpdateFromZipFile);
                    t.Start();
                }
                else if (device is SerialDevice)
                {
                    // Ends the scan loop after its current pass, so the scan and the upload do not
                    // use the serial ports at the same time.
                    updateRunning = true;
                    try
                    {
                        // The scan may still Invoke on this thread before it ends.
                        while (scanThread.IsAlive)
                        {
                            // DoEvents lets the scan's Invoke calls complete. A blocking Join here
                            // would wait on a thread that is itself waiting on this one.
                            Application.DoEvents();
                            Thread.Sleep(100);
                        }
                    }
                    catch(Exception)
                    {
                    }
                    SerialUploader uploader = new SerialUploader((SerialDevice)device, filename, this);
                    Thread t = new Thread(uploader.SerialUpdateFromZipFile);
                    t.Start();
                }
            }
        }

        public delegate void UpdateStatusDelegate(int bytesToTransfer, int bytesTransferred);
        public void UpdateStatus(int bytesToTransfer, int bytesTransferred)
        {
            // -1 means that the process has completed so restore the
            // progress bar to 0
            if (bytesToTransfer == -1 && bytesTransferred == -1)
            {
                updateRunning = false;

                progressBar1.Style = ProgressBarStyle.Blocks;
                progressBar1.Value = 0;
            }
            // 0 means that the device is performing a flash procedure, which
            // means we don't get updates on the progress, so just show an endless pulsing
            // progress bar and wait until the procedure has ended.
            else if (bytesToTransfer == 0 && bytesTransferred == 0)
            {
                updateRunning = false;
                progressBar1.Style = ProgressBarStyle.Marquee;
                progressBar1.MarqueeAnimationSpeed = 30;
            }
            else
            {
                statusLabel.Text = bytesTransferred + " of " + bytesToTransfer + " bytes transferred";
                // Maximum is set before Value because a Value above Maximum throws
                // ArgumentOutOfRangeException.
                progressBar1.Maximum = bytesToTransfer;
                progressBar1.Value = bytesTransferred;
            }
        }

        public delegate void StartScanningDelegate();
        /// <summary>
        /// A finished Thread cannot be restarted, so each scan gets a new one. Callers start it
        /// only after the previous scan has exited on updateRunning.
        /// </summary>
        public void StartScanning()
        {
            scanThread = new Thread(ScanForSerialDevices);
            scanThread.Start();
        }

        public delegate void UpdateStatusLabelDelegate(String message);
        public void UpdateStatusLabel(String message)
        {
            statusLabel.Text = message;
        }

        private void UpdateForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The scan thread is a foreground thread, so the process keeps running until its
            // current pass ends.
            scanRunning = false;
            Transport.Instance.Stop();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            if(!hasInternet())
            {
                MessageBox.Show("Could not check for updates. Please check your Internet connection.");
                return;
            }

            if (comboBox1.Items.Count > 0)
            {
                Object device = comboBox1.SelectedItem;
                // Element 0 is the server reply: "false" when no update exists, otherwise the
                // latest version. Element 1 is the current version.
                String[] updateCheckResult = checkForUpdate(device);
                if (updateCheckResult[0] == "false")
                {
                    MessageBox.Show("This device already has the latest firmware.");
                    return;
                }

                DialogResult result =
                    MessageBox.Show(
                        String.Format("Device firmware: {0}\nLatest firmware: {1}\n\nDo you wish to upgrade to the latest firmware?",
                        updateCheckResult[1], updateCheckResult[0]), "Update available", MessageBoxButtons.YesNo);
                if (result == DialogResult.No)
                {
                    return;
                }

                this.Invoke(new UpdateStatusLabelDelegate(UpdateStatusLabel),
                    new object[] { "Attempting to download latest firmware..." });
                // (0, 0) shows the marquee bar while the download runs.
                this.Invoke(new UpdateStatusDelegate(UpdateStatus), new object[] { 0, 0 });

                if (device is Transmitter)
                {
                    Transmitter tx = (Transmitter)device;
                    String downloadedFile = this.downloadFile(tx, updateCheckResult[0]);
                    if (downloadedFile == "")
                    {
                        MessageBox.Show("Could not download firmware.");
                        return;
                    }

                    if (tx.Dhcp)
                    {
                        MessageBox.Show("Transmitter is in DHCP mode. Please deactivate DHCP and reconnect.");
                        return;
                    }

                    FtpUploader uploader = new FtpUploader(tx, downloadedFile, this);
                    Thread t = new Thread(uploader.FtpUpdateFromZipFile);
                    t.Start();
                }
                else if (device is SerialDevice)
                {
                    SerialDevice serialDevice = (SerialDevice)device;
                    String downloadedFile = this.downloadFile(serialDevice, updateCheckResult[0]);
                    if (downloadedFile == "")
                    {
                        MessageBox.Show("Could not download firmware.");
                        return;
                    }

                    // Same wait for the scan thread as in button1_Click.
                    updateRunning = true;
                    try
                    {
                        while (scanThread.IsAlive)
                        {
                            Application.DoEvents();
                            Thread.Sleep(100);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    SerialUploader uploader = new SerialUploader(serialDevice, downloadedFile, this);
                    Thread t = new Thread(uploader.SerialUpdateFromZipFile);
                    t.Start();
                }
            }
        }

        private String[] checkForUpdate(Object o)
        {
            if (o is Transmitter)
                return checkForUpdate((Transmitter)o);
            if (o is SerialDevice)
                return checkForUpdate((SerialDevice)o);
            // An unknown item type reports no update. One element is enough because index 1 is
            // read only after the "false" check.
            return new String[] { "false" };
        }

        private String[] checkForUpdate(SerialDevice device)
        {
            // The same big-endian hex id as the archive password.
            String productId = BitConverter.ToString(
                Utilities.ReverseArray(BitConverter.GetBytes(device.ProductId))).Replace("-", "");
            String version = device.FirmwareVersion;

            return new String[] { checkForUpdate(productId, version), version };
        }

        private String[] checkForUpdate(Transmitter tx)
        {
            // Transmitter ids are already a byte array and are used in their stored order.
            String productId = BitConverter.ToString(tx.ProductId).Replace("-", "");
            String version = tx.GetFirmwareVersion();

            return new String[] { checkForUpdate(productId, version), version };
        }

        private String checkForUpdate(String productId, String version)
        {
            // The reply body is returned unchanged. GetResponse throws WebException on an error
            // status.
            using (WebResponse response = WebRequest.Create(String.Format("https://dl.firmware-vendor.example/firmware/crmx/update.php?product={0}&current={1}",
                productId, version)).GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }


        private String downloadFile(SerialDevice device, String version)
        {
            String productId = BitConverter.ToString(
                Utilities.ReverseArray(BitConverter.GetBytes(device.ProductId))).Replace("-", "");
            // Chip firmware is saved as .cci so that SerialUpdateFromZipFile takes it as a raw
            // file. Everything else is a .crmx archive.
            return this.downloadFile(productId, version, device.isCrmxChip ? "cci" : "crmx");
        }

        private String downloadFile(Transmitter tx, String version)
        {
            String productId = BitConverter.ToString(tx.ProductId).Replace("-", "");
            return this.downloadFile(productId, version, "crmx");
        }

        private String downloadFile(String productId, String version, String extension)
        {
            using (WebClient wb = new WebClient())
            {
                try
                {
                    // The file is saved in the current working directory as
                    // product_version.extension, replacing an earlier download of the same name.
                    // Any failure returns "", which both callers check.
                    wb.DownloadFile(String.Format("https://www.firmware-vendor.example/updates/crmx?product={0}&version={1}",
                        productId, version), String.Format("{0}_{1}.{2}", productId, version, extension));
                }
                catch (Exception e)
                {
                    return "";
                }
            }
            return String.Format("{0}_{1}.{2}", productId, version, extension);
        }
    }
}
