/*
 * Drives one RDM device over a serial port set to the DMX line format: discovery, bootloader entry
 * and exit, flash erase, firmware upload and generic GET and SET. All state is static and shared:
 * the port, a transaction counter, the controller UID and the current device UID. OpenSerialPort
 * must succeed first, and PerformDiscovery must fill currentUid before any targeted call, because
 * every later request is addressed to it. Each exchange builds an RdmRequest, sends a break,
 * writes the bytes, sleeps a fixed time, then parses whatever has arrived as an RdmResponse.
 */
using System;
using System.IO.Ports;

namespace RdmLib
{
    public class RdmProgrammer
    {
		private static SerialPort serialPort;
		/// <summary>
		/// Every request post-increments this, so each packet gets the next number. Being a byte,
		/// it wraps from 255 back to 0.
		/// </summary>
		private static byte transactionNumber = 0;
		/// <summary>
		/// Destination of every targeted request. PerformDiscovery replaces it and writes decoded
		/// bytes into it even when the checksum then fails, so it only identifies a device after a
		/// true result.
		/// </summary>
		private static byte[] currentUid = new byte[6];
		/// <summary>
		/// Sum of the twelve encoded UID bytes of a discovery reply, reset at the start of each
		/// PerformDiscovery.
		/// </summary>
		private static ushort calculatedChecksum = 0;
		private static byte[] sourceUid = new byte[]{(byte)'L', (byte)'U', 0xDE, 0xAD, 0xBE, 0xEF};
		/// <summary>
		/// Used only as the destination of the un-mute and unique-branch requests; every other
		/// request goes to currentUid.
		/// </summary>
		private static readonly byte[] BROADCAST_UID = {(byte)'L', (byte)'U', 0xFF, 0xFF, 0xFF, 0xFF};
		/// <summary>
		/// UploadFirmware requires the image body to be an exact multiple of this, and UploadBytes
		/// always sends exactly this many bytes.
		/// </summary>
		private static readonly int PACKET_LENGTH = 140;
		private static byte[] uidToSet = new byte[6];

        /// <summary>
        /// Sets 250000 baud, 8 data bits, no parity and two stop bits. retries counts open
        /// attempts, 10 ms apart: with 3, a port that stays busy is tried three times, and the
        /// fourth call sees zero and returns false. Each attempt builds a new SerialPort.
        /// </summary>
        public static bool OpenSerialPort(string portName, int retries)
        {
			serialPort = new SerialPort(portName);
            serialPort.BaudRate = 250000;
            serialPort.Parity = Parity.None;
			serialPort.StopBits = StopBits.Two;
			serialPort.DataBits = 8;

            // This runs after the port object is built, so even a zero count leaves serialPort as
            // a new, unopened port.
            if (retries == 0) return false;

            try {
                serialPort.Open();
                return true;
            } catch (Exception) {
                // Any exception counts as a failed attempt.
                System.Threading.Thread.Sleep(10);
                return OpenSerialPort(portName, retries - 1);
            }
        }

        /*
            Close the serial port.
        */
		public static void CloseSerialPort()
        {
			if (serialPort != null)
				serialPort.Close();
        }
		
		/// <summary>
		/// Parsing progress within PerformDiscovery; reaching Error at any step makes the method
		/// return false.
		/// </summary>
		public enum DiscoveryState
		{
			Preamble,
			PreambleSeparator,
			EncodedUid,
			EncodedChecksum,
			Error
		}
		
		/// <summary>
		/// MuteDevice returns Muted, MutedAsBootloader or Error, and EnterBootloaderMode and
		/// ExitBootloader judge success by which one comes back.
		/// </summary>
		public enum MuteResponse
		{
			Muted,
			Unmuted,
			MutedAsBootloader,
			UnmutedAsBootloader,
			Error
		}

		/// <summary>
		/// Broadcasts DISC_UN_MUTE. No reply is read; only a 10 ms pause follows.
		/// </summary>
		public static void UnMuteAll()
        {
			RdmRequest request = new RdmRequest {
				DestinationUid = BROADCAST_UID,
				SourceUid = sourceUid,
				TransactionNumber = transactionNumber++,
				CommandClass = E120.DISCOVERY_COMMAND,
				ParameterId = E120.DISC_UN_MUTE
			};
			
			byte[] bytes = request.ToByteStream();
			
			// A break of about 1 ms followed by idle time marks the start of a packet. The same
			// sequence comes before every write in this class.
			serialPort.BreakState = true;
			System.Threading.Thread.Sleep(1);
			serialPort.BreakState = false;
			System.Threading.Thread.Sleep(1);
			
			serialPort.Write(bytes, 0, bytes.Length);
            System.Threading.Thread.Sleep(10);
		}

        /// <summary>
        /// Sends DISC_UNIQUE_BRANCH with a lower and an upper bound UID as its 12 data bytes. It
        /// returns true only when a reply decodes and its checksum matches, leaving that UID in
        /// currentUid for MuteDevice and later calls.
        /// </summary>
        public static bool PerformDiscovery()
        {
			DiscoveryState state = DiscoveryState.Error;
			currentUid = new byte[6];
			calculatedChecksum = 0;
			
			RdmRequest request = new RdmRequest {
				DestinationUid = BROADCAST_UID,
				SourceUid = sourceUid,
				TransactionNumber = transactionNumber++,
				CommandClass = E120.DISCOVERY_COMMAND,
				ParameterId = E120.DISC_UNIQUE_BRANCH,
				ParameterDataLength = 12,
				ParameterData = new byte[] {
					(byte)'L', (byte)'U', 0x00, 0x00, 0x00, 0x00,
					(byte)'L', (byte)'U', 0xFF, 0xFF, 0xFF, 0xFE
				},
				IsDiscoveryMessage = true
			};
			
			byte[] bytes = request.ToByteStream();
			
			serialPort.BreakState = true;
			System.Threading.Thread.Sleep(1);
			serialPort.BreakState = false;
			System.Threading.Thread.Sleep(1);
			
			serialPort.Write(bytes, 0, bytes.Length);
            // Drops bytes received so far, so the read after the 100 ms pause sees only what
            // arrived during it.
            serialPort.DiscardInBuffer();
            System.Threading.Thread.Sleep(100);
			
			bytes = new byte[serialPort.BytesToRead];
			int readCount = bytes.Length == 0 ? 0 : serialPort.Read(bytes, 0, bytes.Length);
			// The longest reply is 24 bytes: up to seven preamble bytes, the 0xAA separator, 12
			// encoded UID bytes and 4 encoded checksum bytes. Inputs that pass here but are too
			// short are caught by the offset check below.
			if (readCount >= 15 && readCount <= 24)
			{
				int offset = 0;
				state = DiscoveryState.Preamble;
				// Only the first eight bytes are searched for 0xAA, and the bytes before it are
				// skipped unchecked. With 0xAA at index 7, offset becomes 8, so 24 bytes are
				// needed.
				for (int i = 0; i < 8; i++) {
					byte b = bytes[i];
					if (b == 0xAA) {
						state = DiscoveryState.EncodedUid;
						offset = ++i;
						break;
					}
				}
				// No preamble separator found?
				if (state != DiscoveryState.EncodedUid)
					state = DiscoveryState.Error;
				else if (offset + 16 > readCount)
					state = DiscoveryState.Error;
				
				if (state != DiscoveryState.Error) {
					// Each UID byte arrives as a pair, one ORed with 0xAA and one with 0x55, and
					// ANDing the pair restores it: 0x3C comes as 0xBE and 0x7D, and 0xBE & 0x7D =
					// 0x3C. The checksum sums the encoded bytes, wrapping at 16 bits.
					for (int i = 0; i < 6; i++) {
						byte byte0 = bytes[offset + i * 2];
						byte byte1 = bytes[offset + i * 2 + 1];
						currentUid[i] = (byte)(byte0 & byte1);
						calculatedChecksum += (ushort)(byte0 + byte1);
					}
				state = DiscoveryState.EncodedChecksum;
				}
				
				if (state != DiscoveryState.Error)
				{
					ushort encodedChecksum = 0;
					// The four checksum bytes decode the same way; the first pair gives the high
					// byte and the second pair the low byte.
					encodedChecksum = (ushort)(((bytes[offset + 12] & bytes[offset + 12 + 1]) << 8) |
									   (bytes[offset + 12 + 2] & bytes[offset + 12 + 3]));
					if (encodedChecksum == calculatedChecksum)
						return true;
				}
			}
			
			return false;
        }
		
		/// <summary>
		/// Only a valid ACK carrying exactly two data bytes counts. A second byte equal to 4 gives
		/// MutedAsBootloader, and any other value gives Muted. No reply, fewer than 25 bytes or a
		/// bad checksum makes the response invalid and yields Error.
		/// </summary>
		public static MuteResponse MuteDevice()
        {
			RdmRequest request = new RdmRequest {
				DestinationUid = currentUid,
				SourceUid = sourceUid,
				TransactionNumber = transactionNumber++,
				CommandClass = E120.DISCOVERY_COMMAND,
				ParameterId = E120.DISC_MUTE
			};
			
			
			byte[] bytes = request.ToByteStream();
			
			serialPort.BreakState = true;
			System.Threading.Thread.Sleep(1);
			serialPort.BreakState = false;
			System.Threading.Thread.Sleep(1);
			
			serialPort.Write(bytes, 0, bytes.Length);
			System.Threading.Thread.Sleep(100);
			
			bytes = new byte[serialPort.BytesToRead];
			int readCount = bytes.Length == 0 ? 0 : serialPort.Read(bytes, 0, bytes.Length);
            RdmResponse response = new RdmResponse(bytes);
			if (response.IsValid && response.ResponseType == E120.RESPONSE_TYPE_ACK
                && response.ParameterDataLength == 2)
                return response.ParameterData[1] == 4 ? MuteResponse.MutedAsBootloader : MuteResponse.Muted;
            else
                return MuteResponse.Error;
		}
		
		/// <summary>
		/// Makes up to three attempts. Each sends ENTER_BOOTLOADER_MODE with one data byte of 1,
		/// waits 500 ms, then mutes the device to see how it reports itself. The loop stops at
		/// MutedAsBootloader, and the reply to the SET is not checked separately.
		/// </summary>
		public static bool EnterBootloaderMode()
        {
			MuteResponse retVal = MuteResponse.Error;
			int retries = 0;
			
			while (retVal != MuteResponse.MutedAsBootloader && retries < 3) {
				RdmRequest request = new RdmRequest {
					DestinationUid = currentUid,
					SourceUid = sourceUid,
					TransactionNumber = transactionNumber++,
					CommandClass = E120.SET_COMMAND,
					ParameterId = E120.ENTER_BOOTLOADER_MODE,
					ParameterData = new byte[]{1}
				};
				
				byte[] bytes = request.ToByteStream();
				
				serialPort.BreakState = true;
				System.Threading.Thread.Sleep(1);
				serialPort.BreakState = false;
				System.Threading.Thread.Sleep(1);
				
				serialPort.Write(bytes, 0, bytes.Length);
				System.Threading.Thread.Sleep(500);
				
				retVal = MuteDevice();
				retries++;
			}
			
			return retVal == MuteResponse.MutedAsBootloader;
        }
		
		/// <summary>
		/// Same exchange as Get(E120.DEVICE_INFO), so callers must check for null before reading
		/// ParameterData.
		/// </summary>
		public static RdmResponse GetDeviceInfo()
		{
			RdmRequest deviceInfoRequest = new RdmRequest {
				DestinationUid = currentUid,
				SourceUid = sourceUid,
				TransactionNumber = transactionNumber++,
				CommandClass = E120.GET_COMMAND,
				ParameterId = E120.DEVICE_INFO
			};
			
			
			byte[] bytes = deviceInfoRequest.ToByteStream();
			
			serialPort.BreakState = true;
			System.Threading.Thread.Sleep(1);
			serialPort.BreakState = false;
			System.Threading.Thread.Sleep(1);
			
			serialPort.Write(bytes, 0, bytes.Length);
			System.Threading.Thread.Sleep(100);
			
			bytes = new byte[serialPort.BytesToRead];
			int readCount = bytes.Length == 0 ? 0 : serialPort.Read(bytes, 0, bytes.Length);
            RdmResponse response = new RdmResponse(bytes);
            if(response.IsValid && response.ResponseType == E120.RESPONSE_TYPE_ACK)
            {
                return response;
            }
            return null;
        }

		/// <summary>
		/// Gives uppercase hex without dashes, e.g. bytes 01 AB 00 10 20 FF become "01AB001020FF".
		/// </summary>
		public static string GetCurrentUid()
		{
			return BitConverter.ToString(currentUid).Replace("-", string.Empty);
		}

		/// <summary>
		/// A single attempt. It succeeds only if the following mute returns plain Muted, i.e. the
		/// second data byte of the mute reply is not 4.
		/// </summary>
		public static bool ExitBootloader()
		{
			MuteResponse retVal = MuteResponse.Error;
			RdmRequest request = new RdmRequest {
				DestinationUid = currentUid,
				SourceUid = sourceUid,
				TransactionNumber = transactionNumber++,
				CommandClass = E120.SET_COMMAND,
				ParameterId = E120.EXIT_BOOTLOADER_MODE,
				ParameterData = new byte[]{1}
			};
			
			byte[] bytes = request.ToByteStream();
			
			serialPort.BreakState = true;
			System.Threading.Thread.Sleep(1);
			serialPort.BreakState = false;
			System.Threading.Thread.Sleep(1);
			
			serialPort.Write(bytes, 0, bytes.Length);
			System.Threading.Thread.Sleep(500);
			
			retVal = MuteDevice();

            return retVal == MuteResponse.Muted;
		}

        /// <summary>
        /// Drops the first 8 bytes of the image, then sends the rest in 140-byte chunks in order,
        /// stopping at the first failure. A 288-byte file leaves 280 bytes, which is two chunks. A
        /// 300-byte file leaves 292, which rounds up to 3 chunks; 420 ≠ 292, so it returns false
        /// before sending anything. Exactly 8 bytes returns true without sending; fewer than 8
        /// gives a negative array size and throws.
        /// </summary>
        public static bool UploadFirmware(byte[] bytes)
        {
            byte[] newBytes = new byte[bytes.Length - 8];
            System.Array.Copy(bytes, 8, newBytes, 0, newBytes.Length);
            bytes = newBytes;

            int counter = (int) Math.Ceiling((double) bytes.Length / PACKET_LENGTH);

            if(counter * PACKET_LENGTH != bytes.Length)  
            {
                // File is bad, it's not a multiple of PACKET_LENGTH.
                return false;
            }

            for (int i = 0; i < counter; i++)
            {
                Console.Write(".");
                if(!UploadBytes(bytes, i * PACKET_LENGTH, PACKET_LENGTH)) {
                    return false;
                }
            }
            Console.WriteLine("");
            return true;
        }

        public static bool UploadBytes(byte[] bytes, int offset, int length)
        {
            // Copies exactly PACKET_LENGTH bytes from offset, so offset + 140 must lie within the
            // array. The request then has a message length of 164 and is 166 bytes on the wire.
            byte[] uploadBytes = new byte[PACKET_LENGTH];
            System.Array.Copy(bytes, offset, uploadBytes, 0, PACKET_LENGTH);
            RdmRequest request = new RdmRequest {
				DestinationUid = currentUid,
				SourceUid = sourceUid,
				TransactionNumber = transactionNumber++,
				CommandClass = E120.SET_COMMAND,
				ParameterId = E120.PERFORM_FIRMWARE_UPGRADE,
				ParameterData = uploadBytes
			};
			
			byte[] responseBytes = request.ToByteStream();
			
			serialPort.BreakState = true;
			System.Threading.Thread.Sleep(1);
			serialPort.BreakState = false;
			System.Threading.Thread.Sleep(1);
			
			serialPort.Write(responseBytes, 0, responseBytes.Length);
			System.Threading.Thread.Sleep(100);
			
			responseBytes = new byte[serialPort.BytesToRead];
			int readCount = responseBytes.Length == 0 ? 0 : serialPort.Read(responseBytes, 0, responseBytes.Length);
            RdmResponse response = new RdmResponse(responseBytes);
            if (response.IsValid) {
                if (response.ResponseType == E120.RESPONSE_TYPE_ACK) {
                    return true;
                }
                else if (response.ResponseType == E120.RESPONSE_TYPE_ACK_TIMER && response.ParameterData.Length >= 2) {
                    int delay = (response.ParameterData[0] << 8) | response.ParameterData[1];
                    System.Threading.Thread.Sleep(delay * 100);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Makes up to four attempts, 500 ms apart. retVal starts at NACK_REASON, which is not ACK,
        /// so the loop runs at least once. It changes only on a valid reply, so an ACK_TIMER, a
        /// NACK or silence leads to another try.
        /// </summary>
        public static bool EraseFlash()
        {
            byte retVal = E120.RESPONSE_TYPE_NACK_REASON;
			int retries = 0;
            while (retVal != E120.RESPONSE_TYPE_ACK && retries < 4) {
                RdmRequest request = new RdmRequest {
                    DestinationUid = currentUid,
                    SourceUid = sourceUid,
                    TransactionNumber = transactionNumber++,
                    CommandClass = E120.SET_COMMAND,
                    ParameterId = E120.ERASE_FLASH
                };

                byte[] bytes = request.ToByteStream();

                serialPort.BreakState = true;
                System.Threading.Thread.Sleep(1);
                serialPort.BreakState = false;
                System.Threading.Thread.Sleep(1);

                serialPort.Write(bytes, 0, bytes.Length);
                System.Threading.Thread.Sleep(500);

                bytes = new byte[serialPort.BytesToRead];
			    int readCount = bytes.Length == 0 ? 0 : serialPort.Read(bytes, 0, bytes.Length);
			    RdmResponse response = new RdmResponse(bytes);
                if(response.IsValid) {
                    retVal = response.ResponseType;
                }
                    
				retries++;
			}
			return retVal == E120.RESPONSE_TYPE_ACK;
        }

        /// <summary>
        /// Sends a GET with no data to currentUid. An ACK_TIMER, a NACK or silence all give null.
        /// </summary>
        public static RdmResponse Get(ushort parameterId)
        {
            RdmRequest request = new RdmRequest {
                DestinationUid = currentUid,
                SourceUid = sourceUid,
                TransactionNumber = transactionNumber++,
                CommandClass = E120.GET_COMMAND,
                ParameterId = parameterId
            };
			
			
			byte[] bytes = request.ToByteStream();
			
			serialPort.BreakState = true;
			System.Threading.Thread.Sleep(1);
			serialPort.BreakState = false;
			System.Threading.Thread.Sleep(1);
			
			serialPort.Write(bytes, 0, bytes.Length);
			System.Threading.Thread.Sleep(100);
			
			bytes = new byte[serialPort.BytesToRead];
			int readCount = bytes.Length == 0 ? 0 : serialPort.Read(bytes, 0, bytes.Length);
			RdmResponse response = new RdmResponse(bytes);
			if (response.IsValid) {
				if (response.ResponseType == E120.RESPONSE_TYPE_ACK) {
					return response;
				}
			}
            return null;
        }

        /// <summary>
        /// Called by Set after an ACK_TIMER; the response is discarded.
        /// </summary>
        private static void GetQueuedMessages()
        {
            Get(E120.QUEUED_MESSAGE);
        }

        /// <summary>
        /// Each char keeps only its low 8 bits: 'A' becomes 0x41, and U+20AC becomes 0xAC.
        /// </summary>
        public static bool Set(ushort parameterId, char[] parameterDataChar)
        {
			byte[] parameterData = new byte[parameterDataChar.Length];
            for(int i = 0; i < parameterData.Length; i++)
                parameterData[i] = (byte) parameterDataChar[i];

            return Set(parameterId, parameterData);
        }

        public static bool Set(ushort parameterId, byte[] parameterData)
        {
            RdmRequest request = new RdmRequest {
                DestinationUid = currentUid,
                SourceUid = sourceUid,
                TransactionNumber = transactionNumber++,
                CommandClass = E120.SET_COMMAND,
                ParameterId = parameterId,
                ParameterData = parameterData
            };
			
			
			byte[] bytes = request.ToByteStream();
			
			serialPort.BreakState = true;
			System.Threading.Thread.Sleep(1);
			serialPort.BreakState = false;
			System.Threading.Thread.Sleep(1);
			
			serialPort.Write(bytes, 0, bytes.Length);
			System.Threading.Thread.Sleep(100);
			
			bytes = new byte[serialPort.BytesToRead];
			int readCount = bytes.Length == 0 ? 0 : serialPort.Read(bytes, 0, bytes.Length);
            RdmResponse response = new RdmResponse(bytes);
            if(response.IsValid) {
                if (response.ResponseType == E120.RESPONSE_TYPE_ACK) {
                    return true;
                } 
                else if (response.ResponseType == E120.RESPONSE_TYPE_ACK_TIMER && response.ParameterData.Length >= 2) {
                    int delay = (response.ParameterData[0] << 8) | response.ParameterData[1];
                    System.Threading.Thread.Sleep(delay * 100);
                    GetQueuedMessages();
                    return true;
                }
            }
            return false;
        }
    }
}
