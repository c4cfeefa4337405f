/*
 * Owns the process-wide UDP sockets used to find devices on the network and to talk to them.
 * Initialize binds three sockets on a chosen local address and starts a listener thread; until it
 * runs, the remote endpoints are unset and sends fail. The listener takes announcements from the
 * management multicast group and creates a Transmitter for each new MAC. It then asks that device
 * for product data and, on a matching reply, queries it and hands it to the Parent form through
 * Invoke. Request/reply traffic runs through the synchronized SendNovaNetMessage, which stamps a
 * transaction number and retries, while settings writes go one way through SendManagementMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace Impostor
{
	internal class Transport
	{
		/// <summary>
		/// Keyed by the MAC formatted with ':' separators. The listener thread adds entries while
		/// RemoveTransmitter may run on another thread, which the concurrent dictionary allows.
		/// </summary>
		private ConcurrentDictionary<string, Transmitter> seenTransmitters = new ConcurrentDictionary<string, Transmitter>();

		#region Variables for NOVANET comm
		/// <summary>
		/// Written into every request header; the reply check below compares only the transaction
		/// number, not this byte.
		/// </summary>
		private static readonly byte MAGIC_NUMBER = 0x2A;
		/// <summary>
		/// Appended after the MAC in each product request.
		/// </summary>
		private static readonly byte[] PASSWORD = new byte[4] { 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Requests go to the remote ports; the local ports are where the sockets are bound and
        /// where replies are received.
        /// </summary>
        string novaNetMulticastIp = "237.200.1.1";
        int novaNetRemoteMulticastPort = 60001;
        int novaNetLocalMulticastPort = 60000;
        private IPEndPoint novaNetRemoteMulticastEndPoint;
        Socket novaNetMulticastSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        int novaNetRemoteUnicastPort = 50001;
        int novaNetLocalUnicastPort = 50000;
        Socket novaNetUnicastSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		#endregion // NOVANET

		#region Variables for Management Protocol
        /// <summary>
        /// The management socket binds and sends on the same port number, and it joins the group it
        /// sends to.
        /// </summary>
        string managementIp = "237.1.1.1";
        int managementPort = 0x9407; //37895
		private IPEndPoint managementRemoteEndPoint;
		private IPEndPoint managementLocalEndPoint;
        Socket managementSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		#endregion

		/// <summary>
		/// Set only when Initialize fully succeeds; any failure exits the process instead.
		/// </summary>
		private bool isInitialized = false;

		#region Transmitter Listening Worker Thread
        /// <summary>
        /// Cleared by Stop; the listener checks it once per loop, and the loop comes round at most
        /// about 5 seconds apart because of the receive timeout.
        /// </summary>
        bool isListening = true;
		private Thread transmitterListeningThread;

		#endregion // end transmitterListeningThread
        /// <summary>
        /// The same value is used for the first attempt and all retries of one call, and it moves
        /// on by one when the call ends, whether it succeeded or not; being a byte, it wraps from
        /// 255 to 0.
        /// </summary>
        private byte transactionNumber = 0;
        /// <summary>
        /// Shared across calls and reset only on a matching reply. After a call gives up it stays
        /// at RETRIES, so the next call's first failure returns null without resending.
        /// </summary>
        private byte retries = 0;
        private static readonly byte RETRIES = 5;
        /// <summary>
        /// Form that receives devices. It must be set before the listener gets an announcement for
        /// a known device whose TimeAtLastReboot is set and more than 5 old, because that check
        /// reads Parent.IsDisposed.
        /// </summary>
        public Form Parent { get; set; }
        /// <summary>
        /// Holds the MACs that were sent a product request and have not yet answered. Only the
        /// listener thread touches it, and Remove lets a single reply per request through.
        /// </summary>
        private HashSet<string> productRequestsSent = new HashSet<string>();
        private static Transport instance = null;
		private Transport()
		{
		}

		/// <summary>
		/// Created on first access and reused afterwards, so every caller shares the same sockets
		/// and counters.
		/// </summary>
		public static Transport Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new Transport();
				}
				return instance;
			}
		}

        /// <summary>
        /// Set up the unicast and multicast sending and listening sockets
        /// </summary>
        public void Initialize()
        {
            // A second call does nothing, so the NIC choice and bindings are made once.
            if (!isInitialized)
            {
                try
                {
                    #region Choose which NIC to use if more than one available

                    IPAddress nicIp = IPAddress.Any;
                    List<IPAddress> possibleAddresses = new List<IPAddress>();

                    string hostName = Dns.GetHostName();
                    IPHostEntry ipHostEntry = Dns.GetHostEntry(hostName);

                    foreach (var ipAddress in ipHostEntry.AddressList)
                    {
                        if (ipAddress.ToString().Length <= 15 && ipAddress.ToString() != "::1" && ipAddress.ToString() != "127.0.0.1")
                        {
                            possibleAddresses.Add(ipAddress);
                        }
                    }

                    // With zero or one candidate no dialog is shown and the sockets bind to
                    // IPAddress.Any; a cancelled dialog also leaves Any.
                    if (possibleAddresses.Count > 1)
                    {
                        // ask the user to choose which NIC to use.
                        SelectNICDialog selectNic = new SelectNICDialog(possibleAddresses);
                        if (selectNic.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            nicIp = selectNic.SelectedIpAddress;
                        }
                    }
                    #endregion 

					#region Setup Management Socket

                    managementLocalEndPoint = new IPEndPoint(nicIp, managementPort);
                    managementRemoteEndPoint = new IPEndPoint(IPAddress.Parse(managementIp), managementPort);

                    managementSocket.Bind(managementLocalEndPoint);
                    managementSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(managementIp)));
                    // Makes the listener's blocking Receive throw at least every 5 seconds when
                    // idle, so the loop can re-check isListening.
                    managementSocket.ReceiveTimeout = 5000; //default to blocking for 5 seconds.

					#endregion

                    #region NOVANET Sockets
                    IPEndPoint novaNetLocalMulticastEndpoint = new IPEndPoint(nicIp, novaNetLocalMulticastPort);
                    novaNetRemoteMulticastEndPoint = new IPEndPoint(IPAddress.Parse(novaNetMulticastIp), novaNetRemoteMulticastPort);

                    novaNetMulticastSocket.Bind(novaNetLocalMulticastEndpoint);
                    novaNetMulticastSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(novaNetMulticastIp)));
                    // Each NovaNet reply wait lasts up to 1 second, so one SendNovaNetMessage call
                    // can block for about 6 seconds: the first attempt plus RETRIES resends.
                    novaNetMulticastSocket.ReceiveTimeout = 1000;

                    IPEndPoint novaNetLocalUnicastEndpoint = new IPEndPoint(nicIp, novaNetLocalUnicastPort);

                    novaNetUnicastSocket.Bind(novaNetLocalUnicastEndpoint);
                    novaNetUnicastSocket.ReceiveTimeout = 1000;

                    #endregion

					#region Start listening for transmitters

					// The listener is a foreground thread, so its loop has to be ended through
					// Stop for the process to exit.
					if (transmitterListeningThread == null)
					{
						transmitterListeningThread = new Thread(new ThreadStart(ListenForIncomingManagementMessages));
						transmitterListeningThread.Start();
					}

					#endregion // end transmitter listening

					isInitialized = true;
				}
                catch (Exception ex)
                {
                    // Any failure, such as a port already bound, shows the message and ends the
                    // process with code 1.
                    MessageBox.Show("Failed to initialize network connection. Exception was: " + ex.Message);
                    Environment.Exit(1);
                }
			}
		}

		/// <summary>
		/// Stop is final: the sockets are never recreated and isInitialized stays true, so calling
		/// Initialize afterwards does nothing.
		/// </summary>
		public void Stop()
		{
            // Closing the socket unblocks Receive with an exception, which the listener catches.
            // The loop then ends on the cleared flag.
            isListening = false;
            managementSocket.Close();
            novaNetMulticastSocket.Close();
            novaNetUnicastSocket.Close();
        }

		/// <summary>
		/// Send a NOVA_NET message to a transmitter and return the response data.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public byte[] SendNovaNetMessage(byte[] messageBuffer, byte command, Transmitter tx)
		{
            // addressAdjust shifts every header offset: multicast keeps a 16-byte addressing
            // prefix and unicast drops it (0x10 = 16). Headers are therefore 23 or 22 bytes for
            // multicast and 7 or 6 for unicast; the extra byte is the packet count, sent only for
            // command 0.
            byte addressAdjust = (tx.Multicast) ? (byte)0x00 : (byte)0x10;

            // The bare payload is kept so a retry can rebuild the header around it with the same
            // transaction number.
            byte[] oldMessageBuffer = messageBuffer;

            byte[] data = new byte[1024];
            byte[] headerBuffer = new byte[command == 0 ? 23 - addressAdjust : 22 - addressAdjust];

            if (tx.Multicast)
            {
                //Enable multicast.
                headerBuffer[0] = 0x42;
                headerBuffer[1] = 0x42;

                // Bytes 2 to 7 carry the MAC and bytes 8 to 15 stay zero; this layout expects a
                // 6-byte MAC.
                byte[] mac = tx.MacAddress;
                for (int i = 0; i < mac.Length; i++)
                {
                    headerBuffer[2 + i] = mac[i];
                }
                for (int i = 0; i < 8; i++)
                {
                    headerBuffer[8 + i] = 0x00;
                }
            }
            headerBuffer[16 - addressAdjust] = MAGIC_NUMBER;//this is used to ensure that the message is NovaNet
            headerBuffer[17 - addressAdjust] = transactionNumber; //this is used to verify that the response is valid
            headerBuffer[18 - addressAdjust] = 0x01;
            headerBuffer[19 - addressAdjust] = command;

            // On a little-endian host GetBytes gives the low byte first, so writing index 1 then
            // index 0 puts the length's high byte first: a 3-byte payload gives 0x00, 0x03.
            byte[] payloadLength = BitConverter.GetBytes((ushort)messageBuffer.Length);

            headerBuffer[20 - addressAdjust] = payloadLength[1];
            headerBuffer[21 - addressAdjust] = payloadLength[0];

            if (command == 0)
            {
                // The packet count is ceil((length + 1) / 21), raised by one when even: a 3-byte
                // payload gives 1, while a 41-byte payload gives 2 and then 3.
                double dataSizeByPackets = (messageBuffer.Length + 1) / (double)21;
                byte packets = (byte)Math.Ceiling(dataSizeByPackets);
                if (Math.Ceiling(dataSizeByPackets) % 2 == 0) packets++;
                headerBuffer[22 - addressAdjust] = packets;
            }

            messageBuffer = Utilities.AddAll(headerBuffer, messageBuffer);

            if (tx.Multicast)
            {
                novaNetMulticastSocket.SendTo(messageBuffer, novaNetRemoteMulticastEndPoint);
            }
            else
            {
                // Unicast targets the device's stored IpAddress, turned into dotted text.
                IPEndPoint remoteEndpoint = new IPEndPoint(IPAddress.Parse(Utilities.ArrayToSeparatedString(tx.IpAddress, '.')), novaNetRemoteUnicastPort);
                novaNetUnicastSocket.SendTo(messageBuffer, remoteEndpoint);
            }

            #region Wait For Response

            // The reply is read from the same socket that sent the request, and any datagram
            // arriving on it is taken as the candidate reply.
            int count = 0;
            try
            {
                if (tx.Multicast)
                {
                    count = novaNetMulticastSocket.Receive(data);
                }
                else
                {
                    count = novaNetUnicastSocket.Receive(data);
                }
                System.Diagnostics.Debug.Print("My transaction number: " + transactionNumber + " response: " + data[17 - addressAdjust]);
                // A mismatched transaction number is a late reply to an earlier request: it is
                // retried below like a timeout.
                if (data[17 - addressAdjust] != transactionNumber)
                {
                    System.Diagnostics.Debug.Print("I should retry now");
                    throw new TimeoutException("Reply to another transaction");
                }
                else
                {
                    retries = 0;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.Print("EXCEPTION Throw, attempting retry #: " + retries + ". Exception was: " + e.StackTrace);

                // Timeouts, socket errors and replies to other transactions resend the original
                // payload, up to RETRIES extra attempts. The retries counter is shared, so it only
                // returns to 0 after a matching reply.
                if (retries < RETRIES)
                {
                    retries += 1;
                    return SendNovaNetMessage(oldMessageBuffer, command, tx);
                }
                else
                {
                    // Giving up still advances the transaction number, so a late reply to this
                    // request will not match the next one; the caller gets null.
                    transactionNumber++;
                    return null;
                }
            }
            
            #endregion
            transactionNumber++;
            // The reply length is read with byte 21 - addressAdjust as the high byte, then clamped
            // to what actually arrived after the header. Example for unicast: 11 bytes received, a
            // 6-byte header and a stated length of 5 return bytes 6 to 10.
            int returnedDataLength = (data[21 - addressAdjust] << 8) | data[20 - addressAdjust];
            int availableDataLength = Math.Max(0, count - (22 - addressAdjust));
            returnedDataLength = Math.Min(returnedDataLength, availableDataLength);
            return Utilities.SubArray(data, (22 - addressAdjust), returnedDataLength);
		}

		/// <summary>
		/// One-way send to the management group; any answer arrives through the listener thread. It
		/// needs Initialize first, since the endpoint is set there.
		/// </summary>
		public void SendManagementMessage(byte[] messageStream)
		{

			managementSocket.SendTo(messageStream, managementRemoteEndPoint);
		}

		private void ListenForIncomingManagementMessages()
		{
			// The buffer is reused for every message and never cleared, and the received count is
			// ignored, so bytes past the end of a short message still hold earlier data.
			byte[] receiveBuffer = new byte[512];
			while (isListening)
			{
				
				try
				{
					// Timeouts and the exception raised when Stop closes the socket both land in
					// the catch and restart the loop.
					managementSocket.Receive(receiveBuffer);
				}
				catch (Exception)
				{
					continue;
				}

				// The message type is the first two bytes; the MAC follows at offset 2 in both
				// types handled.
				if (receiveBuffer[0] == 0x01 && receiveBuffer[1] == 0x00) //I'm Alive
				{

					byte[] macAddress = Utilities.SubArray(receiveBuffer, 2, 6);
					string mac = Utilities.ArrayToSeparatedString(macAddress, ':');

					if (seenTransmitters.ContainsKey(mac))
					{
                        Transmitter tx = seenTransmitters[mac];
                        
                        // Every announcement marks the device online, but its properties are
                        // re-read only once the reboot stamp is set and more than 5 old. Example:
                        // with a stamp of 1000, an announcement at 1004 is skipped and one at 1006
                        // is parsed. That parse resets the stamp to 0, so later announcements are
                        // skipped again.
                        tx.IsOnline = true;
                        
                        if (tx.TimeAtLastReboot != 0 && tx.TimeAtLastReboot + 5 < Utilities.GetCurrentUnixTime() && !this.Parent.IsDisposed)
						{
							this.ParseImAliveMessageAndSetTransmitterProperties(receiveBuffer, ref tx);

                            if (this.Parent is TransmitterListForm)
                            {
                                // Invoke runs the form method on the form's UI thread and blocks
                                // the listener until that method returns.
                                this.Parent.Invoke(new TransmitterListForm.TransmitterIsOnlineDelegate(((TransmitterListForm)Parent).TransmitterIsOnline), new object[] { tx });
                            }
						}
					}
					else 
					{   //This is a new transmitter, let's add him to our list. 
						// A new device is stored here but is added to the form only after its
						// product reply passes the marker check.
						Transmitter tx = new Transmitter();

						this.ParseImAliveMessageAndSetTransmitterProperties(receiveBuffer, ref tx);

						seenTransmitters.TryAdd(mac, tx);

						// Asks the new device for its product information, addressed by MAC with
						// the fixed password. Its MAC lets its 0x69 reply through once.
						byte[] productRequest = new byte[2] { 0x68, 0x00 };

						// The product request is 12 bytes in all: type, MAC, password.
						productRequest = Utilities.AddAll(productRequest, macAddress);
						productRequest = Utilities.AddAll(productRequest, PASSWORD);

						SendManagementMessage(productRequest);
                        
                        productRequestsSent.Add(mac);
					}
				}
				else if (receiveBuffer[0] == 0x69 && receiveBuffer[1] == 0x00)
				{   // after receiving this response, you can shutdown the streaming

					byte[] macAddress = Utilities.SubArray(receiveBuffer, 2, 6);
					string mac = Utilities.ArrayToSeparatedString(macAddress, ':');
					// Remove returns false for a MAC with no pending request, so unrequested or
					// repeated replies are ignored.
					if (productRequestsSent.Remove(mac) && seenTransmitters.ContainsKey(mac))
					{
						Transmitter tx = seenTransmitters[mac];

						byte[] marker = Utilities.SubArray(receiveBuffer, 0x08, 2);
						byte[] productId = Utilities.SubArray(receiveBuffer, 0x0A, 2);
						// ProductId is stored whatever the marker is, but only a matching marker
						// leads to the queries and to the form.
						tx.ProductId = productId;
						if (marker[0] == 0x55 && marker[1] == 0x4c) //UL
						{
                            try
                            {
                                // Each call below blocks for a reply or its retries, in this
                                // order, before the device is passed on.
                                tx.ResetDevice();
                                tx.ResetDevice();
                                tx.GetOutputPower();
                                tx.IsProxyEnabled();
								tx.GetFirmwareVersion();

                                if (Parent is TransmitterListForm)
                                {
                                    this.Parent.Invoke(new TransmitterListForm.AddDeviceDelegate(((TransmitterListForm)this.Parent).AddDevice), new object[] { tx });
                                }
                                else if (Parent is UpdateForm)
                                {
                                    this.Parent.Invoke(new UpdateForm.AddTransmitterDelegate(((UpdateForm)this.Parent).AddTransmitter), new object[] { tx });
                                }
                            }
                            catch
                            {
                                // A failure here, such as Invoke on a closed form, drops this
                                // device and the listener goes on.
                                continue;
                            }
						}
					}
				}
			}
			// Runs once, after Stop clears the flag, delaying the end of the thread by 1 second.
			Thread.Sleep(1000);
		}

        /// <summary>
        /// Fills tx from an announcement read at fixed offsets, so the buffer must hold at least
        /// 171 bytes. The box-definition offsets written by Transmitter.ApplyProtocolSettings line
        /// up with the ones read here.
        /// </summary>
        private void ParseImAliveMessageAndSetTransmitterProperties(byte[] buffer, ref Transmitter tx)
        {
            byte[] macAddress = Utilities.SubArray(buffer, 0x02, 0x06);
            //port address
            byte[] addr = Utilities.SubArray(buffer, 0x08, 0x04);
            addr = Utilities.ReverseArray(addr);
            int fullAddress = (addr[0] << 24) + ((addr[1] & 0xff) << 16) + ((addr[2] & 0xff) << 8) + ((addr[3] & 0xff));
            // portAddress is the 16-bit little-endian value at offsets 10 and 11. Bytes 0x02, 0x02
            // give 0x0202, which sets Multicast, while 0x03, 0x02 give 0x0203 and select unicast.
            int portAddress = (fullAddress >> 16) & 0xffff;
            byte[] ipAddress = Utilities.SubArray(buffer, 0xa2, 0x04);
            byte[] subNetMask = Utilities.SubArray(buffer, 0xa6, 0x04);
            // Reversed here and reversed back by ApplyIpSettings, so the mask goes out in the
            // order it was received.
            subNetMask = Utilities.ReverseArray(subNetMask);
            // Any non-zero byte means DHCP is on.
            bool dhcp = buffer[0xaa] != 0x00;
            string deviceLabel = Utilities.ArrayToString(Utilities.SubArray(buffer, 0x83, 30));
            Transmitter.Protocol protocol = (Transmitter.Protocol)buffer[0x0c];
            Transmitter.Mode portMode = (Transmitter.Mode)buffer[0x0d];
            //system network tree
            byte subNet = buffer[0x10];
            // Universe is stored low byte first at 0x11: bytes 0x02, 0x01 give 0x0102.
            ushort universe = (ushort)((buffer[0x12] << 8) | buffer[0x11]);
            //drop to black mode
            //system refresh rate
            //system control
            byte priority = buffer[28];
            // Clearing the stamp stops further re-parses for a known device until its settings are
            // applied again.
            tx.TimeAtLastReboot = 0;
            tx.MacAddress = macAddress;
            tx.IpAddress = ipAddress;
            tx.SubNetMask = subNetMask;
            tx.Dhcp = dhcp;
            tx.DeviceLabel = deviceLabel;
            tx.EProtocol = protocol;
            tx.PortMode = portMode;
            tx.SubNet = subNet;
            tx.Universe = universe;
            tx.Priority = priority;
            tx.Multicast = portAddress < 0x203;
        }

        internal void RemoveTransmitter(Transmitter device)
        {
            Transmitter removed;
            // TryRemove ignores a MAC that is not present. A later announcement from the same MAC
            // is treated as new: the device is re-added and sent another product request.
            this.seenTransmitters.TryRemove(Utilities.ArrayToSeparatedString(device.MacAddress, ':'), out removed);
        }
    }
}
