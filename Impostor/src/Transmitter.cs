/*
 * Models one discovered device and reads or changes its settings through the Transport singleton.
 * Transport fills the properties when the device announces itself. The Get methods then refine
 * them: each sends a request/reply message via SendNovaNetMessage and stores the decoded reply.
 * ApplySettingsAndRestart runs on its own thread and writes the current property values back.
 * Output power and proxy go through SendNovaNetMessage, while label, protocol and IP settings go
 * out as one-way management messages. Transport.Initialize must have run first, since every call
 * here goes through its sockets.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace Impostor
{
    public class Transmitter
    {
        /// <summary>
        /// First byte of a parameter request sent with command 0x00; the second byte is a PARAM_
        /// value, and a set request adds the new value as a third byte.
        /// </summary>
        public static readonly char SET_MESSAGE = 'S';
        public static readonly char GET_MESSAGE = 'G';
        public static readonly byte PARAM_IDENTIFY = 0x05;
        public static readonly byte PARAM_OUTPUT_POWER = 0x0A;
        public static readonly byte PARAM_FIRMWARE_VERSION = 0x07;
        /// <summary>
        /// First payload byte for command NOVANET_PORTSETTINGS. SET_PROXY_SETTINGS shares the value
        /// 0x05 with PARAM_IDENTIFY; they do not clash because each goes out under a different
        /// command byte.
        /// </summary>
        public static readonly byte GET_PROXY_SETTINGS = 0x04;
        public static readonly byte NOVANET_PORTSETTINGS = 0x06;
        public static readonly byte SET_PROXY_SETTINGS = 0x05;
        /// <summary>
        /// Two-byte type prefixes for management messages; each builder below follows the prefix
        /// with MacAddress.
        /// </summary>
        public static readonly byte[] SET_BOX_DEFINITION_COMMAND = new byte[2] { 0x02, 0x00 };
        public static readonly byte[] WRITE_IP_SETTINGS_COMMAND = new byte[2] { 0x06, 0x00 };
        public static readonly byte[] SET_DEVICE_LABEL = new byte[2] { 0x04, 0x00 };
        /// <summary>
        /// Flipped on every Identify call, so calls alternate between sending 1 and 0; it is only
        /// local state and is never read back from the device.
        /// </summary>
        private bool isIdentifying;

        #region Properties

        /// <summary>
        /// Set by Transport when parsing an announcement; IpAddress and SubNetMask are 4-byte
        /// arrays, the mask held in the reverse of its wire order.
        /// </summary>
        public byte[] IpAddress { get; set; }
        public byte[] SubNetMask { get; set; }
        public bool Dhcp { get; set; }
        public string DeviceLabel { get; set; }
        public Protocol EProtocol { get; set; }
        public Mode PortMode { get; set; }
        public byte SubNet { get; set; }
        public ushort Universe { get; set; }
        public byte Priority { get; set; }
        public double LastSeen { get; set; }
        public byte[] MacAddress { get; set; }
        public bool ProxyEnabled { get; set; }
        public byte[] ProductId { get; set; }
        public OutputPower Power { get; set; }
        public bool IsOnline { get; set; }
        /// <summary>
        /// Set when settings are applied and cleared to 0 by each parse; Transport re-reads
        /// announcements for a known device only while this is non-zero and more than 5 old.
        /// </summary>
        public long TimeAtLastReboot { get; set; }
        public string FirmwareVersion { get; set; }
        /// <summary>
        /// Chooses how SendNovaNetMessage addresses this device: true sends to the multicast group
        /// with a MAC-bearing header, false sends unicast to IpAddress.
        /// </summary>
        public bool Multicast { get; set; }

        #endregion

        public override string ToString()
        {
            return DeviceLabel + "@" + new IPAddress(IpAddress).ToString() + " (" + FirmwareVersion + ")";
        }

        /// <summary>
        /// Asks for the port settings and decodes the first reply byte: 0x01 means disabled and any
        /// other value enabled, the same encoding ApplyProxySettings writes. A null or empty reply,
        /// which SendNovaNetMessage returns once its retries run out, counts as disabled.
        /// </summary>
        public bool IsProxyEnabled()
        {
            byte[] buffer = new byte[1];
            
            buffer[0] = GET_PROXY_SETTINGS;
            
            byte[] data = Transport.Instance.SendNovaNetMessage(buffer, NOVANET_PORTSETTINGS, this);

            if (data != null && data.Length > 0)
            {
                ProxyEnabled = data[0] != 0x01;
            }
            else
            {
                ProxyEnabled = false;
            }
            
            return ProxyEnabled;
        }

        public string GetFirmwareVersion()
        {
            // Reset first so a failed or short reply leaves N/A rather than the previous value.
            FirmwareVersion = "N/A";

            byte[] buffer = new byte[2];
            buffer[0] = (byte)GET_MESSAGE;
            buffer[1] = PARAM_FIRMWARE_VERSION;
            byte[] data = Transport.Instance.SendNovaNetMessage(buffer, 0x00, this);

            // Bytes 2 to 4 hold the three version parts: a reply whose bytes 2 to 4 are 1, 4 and
            // 12 yields "1.4.12".
            if (data != null && data.Length >= 5)
            {
                FirmwareVersion = (data[2] + "." + data[3] + "." + data[4]);
            }
            
            return FirmwareVersion;
        }

        /// <summary>
        /// Reads the power index with a two-byte get request; with no usable reply it assumes
        /// Normal rather than keeping the old value.
        /// </summary>
        public OutputPower GetOutputPower()
        {
            byte[] buffer = new byte[2];
            buffer[0] = (byte)GET_MESSAGE;
            buffer[1] = PARAM_OUTPUT_POWER;
            
            byte[] data = Transport.Instance.SendNovaNetMessage(buffer, 0x00, this);

            // Byte 2 holds the power index, after the echoed request bytes. The cast does not check
            // the range, so a value above 3 gives an undefined OutputPower and not an error.
            if (data != null && data.Length >= 3)
            {
                Power = (OutputPower)data[2];
            }
            else
            {
                Power = OutputPower.Normal;
            }
            return Power;
        }
        /// <summary>
        /// Only called from the apply thread. The reply is ignored, but the call still blocks until
        /// a reply arrives or the retries run out.
        /// </summary>
        private void SetOutputPower(OutputPower newOutputPower)
        {
            byte[] buffer = new byte[3];

            buffer[0] = (byte)SET_MESSAGE;
            buffer[1] = PARAM_OUTPUT_POWER;
            buffer[2] = (byte)newOutputPower;

            Transport.Instance.SendNovaNetMessage(buffer, 0x00, this);
        }



        /// <summary>
        /// Sends command 0x04 with an empty payload, so the header carries a length of 0 and no
        /// packet count byte, which is only added for command 0.
        /// </summary>
        public void ResetDevice()
        {
            Transport.Instance.SendNovaNetMessage(new byte[0], 0x04, this);
        }


        /// <summary>
        /// Each call sends the opposite of the previous one, starting with 1, whatever state the
        /// device is actually in.
        /// </summary>
        internal void Identify()
        {
            isIdentifying = !isIdentifying;
            byte value = isIdentifying ? (byte)0x01 : (byte)0x00;

            byte[] buffer = new byte[3];
            buffer[0] = (byte)SET_MESSAGE;
            buffer[1] = PARAM_IDENTIFY;
            buffer[2] = value;

            Transport.Instance.SendNovaNetMessage(buffer, 0x00, this);
        }

        #region Add Settings

        /// <summary>
        /// Starts a new foreground thread so the pauses and blocking replies stay off the caller's
        /// thread; that thread keeps the process alive until it finishes. The method returns at
        /// once, before any setting has been sent.
        /// </summary>
        internal void ApplySettingsAndRestart()
        {
            System.Threading.Thread worker = new System.Threading.Thread(new System.Threading.ThreadStart(ApplySettingsAndRestartBoxThread));
            worker.Start();
        }

        private void ApplySettingsAndRestartBoxThread()
        {
            // Stamped first: the listener re-parses an announcement for a known device only when
            // this is non-zero and more than 5 old. The stamp therefore arranges one refresh from
            // the device, no sooner than 5 after now, and that refresh clears the stamp back to 0.
            this.TimeAtLastReboot = Utilities.GetCurrentUnixTime();
            this.SetOutputPower(this.Power);
            System.Threading.Thread.Sleep(500);

            // Label, proxy and protocol go out back to back; of these, only the proxy call waits
            // for a reply.
            this.StoreDeviceLabel();
            this.ApplyProxySettings();
            this.ApplyProtocolSettings();
            System.Threading.Thread.Sleep(500);
            this.ApplyIpSettings();
        }

        /// <summary>
        /// Builds a 17-byte management message: prefix, MAC, IP in stored order, the subnet mask
        /// reversed back to wire order, then a DHCP flag (0x02 on, 0x00 off; the parser reads any
        /// nonzero as on). Example: a mask stored as {255,255,255,0} goes out as {0,255,255,255}.
        /// </summary>
        private void ApplyIpSettings()
        {
            byte[] buffer = new byte[0];

            buffer = Utilities.AddAll(buffer, WRITE_IP_SETTINGS_COMMAND);
            buffer = Utilities.AddAll(buffer, this.MacAddress);
            buffer = Utilities.AddAll(buffer, this.IpAddress);
            buffer = Utilities.AddAll(buffer, Utilities.ReverseArray(this.SubNetMask));

            if (this.Dhcp)
            {
                buffer = Utilities.Add(buffer, 0x02);
            }
            else
            {
                buffer = Utilities.Add(buffer, 0x00);
            }

            Transport.Instance.SendManagementMessage(buffer);
        }

        /// <summary>
        /// Builds a 71-byte box definition whose offsets match those the announcement parser reads:
        /// protocol at 12, mode at 13, subnet at 16, universe at 17 and 18, priority at 28. The IP
        /// and gateway fields are sent as zeros and the 42-byte label field is zero-filled.
        /// </summary>
        private void ApplyProtocolSettings()
        {
            byte[] buffer = new byte[0];
            buffer = Utilities.AddAll(buffer, SET_BOX_DEFINITION_COMMAND);			//messageType
            buffer = Utilities.AddAll(buffer, MacAddress);							//macAddress
            buffer = Utilities.AddAll(buffer, new byte[4] { 0x00, 0x00, 0x00, 0x00 });	//ipAddress
            buffer = Utilities.Add(buffer, (byte)this.EProtocol);					//protocol
            buffer = Utilities.Add(buffer, (byte)this.PortMode);					//mode
            buffer = Utilities.Add(buffer, 0x00);									//network startup
            buffer = Utilities.Add(buffer, 0x19);									//network folder
            buffer = Utilities.Add(buffer, this.SubNet);							//Art-Net subnet value
            // Universe goes low byte first: 0x0102 becomes {0x02, 0x01}, the order the parser
            // reassembles.
            buffer = Utilities.AddAll(buffer, new byte[2] { (byte)this.Universe, (byte)(this.Universe >> 8 & 0xff) });									//universe, dmx universe
            buffer = Utilities.Add(buffer, 0x00);									//port address
            buffer = Utilities.AddAll(buffer, new byte[4] { 0x00, 0x00, 0x00, 0x00 }); //default ip gateway
            buffer = Utilities.Add(buffer, 0x00);									//network drop to black
            buffer = Utilities.Add(buffer, 0x00);									//drop to black mode
            buffer = Utilities.Add(buffer, 2);										//max refresh rate
            buffer = Utilities.Add(buffer, 0x00);									//control
            buffer = Utilities.Add(buffer, Priority);								//dmx send lower, Op44 Priority
            buffer = Utilities.AddAll(buffer, new byte[42] { 
                0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                0x00, 0x00 }); //deviceLabel

            Transport.Instance.SendManagementMessage(buffer);
        }

        /// <summary>
        /// Payload is the set code, a flag (0x02 enabled, 0x01 disabled, matching what
        /// IsProxyEnabled decodes) and idleTime as a 4-byte big-endian value: 1500 gives {0x00,
        /// 0x00, 0x05, 0xDC}.
        /// </summary>
        private void ApplyProxySettings()
        {
            byte[] buffer = new byte[0x06];
            int idleTime = 1500;

            buffer[0x00] = SET_PROXY_SETTINGS;
            buffer[0x01] = (byte)(ProxyEnabled ? 0x02 : 0x01);
            buffer[0x02] = (byte)(idleTime >> 24);
            buffer[0x03] = (byte)(idleTime >> 16);
            buffer[0x04] = (byte)(idleTime >> 8);
            buffer[0x05] = (byte)(idleTime);

            Transport.Instance.SendNovaNetMessage(buffer, NOVANET_PORTSETTINGS, this);
        }

        /// <summary>
        /// Sends a 40-byte message: prefix, MAC, length byte and a 31-byte zero-padded label field.
        /// DeviceLabel must not be null, since its Length is read.
        /// </summary>
        private void StoreDeviceLabel()
        {
            byte[] buffer = new byte[0];

            buffer = Utilities.AddAll(buffer, SET_DEVICE_LABEL);
            buffer = Utilities.AddAll(buffer, MacAddress);
            // The length byte is the label's character count. The buffer that follows is fixed at
            // 31 bytes, so a longer label is cut to its first 31 characters.
            buffer = Utilities.Add(buffer, (byte)Math.Min(DeviceLabel.Length, 31));

            byte[] modifiable = new byte[31];
            for (int i = 0; i < DeviceLabel.ToCharArray().Length && i < modifiable.Length; i++)
            {
                // The cast keeps only the low 8 bits of each char, so 'é' (U+00E9) becomes 0xE9
                // and '€' (U+20AC) becomes 0xAC.
                modifiable[i] = (byte)DeviceLabel.ToCharArray()[i];
            }

            buffer = Utilities.AddAll(buffer, modifiable);

            Transport.Instance.SendManagementMessage(buffer);
        }

        #endregion

        #region Enums

        /// <summary>
        /// Values for this enum and Mode are the wire bytes: ApplyProtocolSettings casts them to
        /// byte and the parser casts back, so an unlisted byte yields an unnamed enum value rather
        /// than an error.
        /// </summary>
        public enum Protocol : int
        {
            DMX = 0x00,
            ArtNet = 0x04,
            StreamingACN = 0x10
        }

        public enum Mode : int
        {
            Disabled = 0x00,
            DMX_OUT = 0x01,
            DMX_IN = 0x02
        }

        /// <summary>
        /// Power index 0 to 3, as sent by SetOutputPower and read by GetOutputPower.
        /// </summary>
        public enum OutputPower : int
        {
            Minimum = 0x00,
            Low = 0x01,
            Normal = 0x02,
            High = 0x03
        }

        #endregion // Enums
    }
}
