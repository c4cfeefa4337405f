/*
 * Builds one RDM request and writes it out in wire order. Fields start at usable defaults. The
 * ParameterData and ParameterDataLength setters keep messageLength at 24 header bytes plus the
 * data length, so callers set only the addresses, transaction number, command class, PID and data.
 * ToByteStream writes the fields, then appends a 16-bit sum of all the bytes before it.
 */
namespace RdmLib
{
    public class RdmRequest
    {
        private byte[] stream;
        private bool isDiscoveryMessage = false;

        private byte startCode = E120.SC_RDM;

        private byte subStartCode = E120.SC_SUB_MESSAGE;

        /// <summary>
        /// The 24 counts the start code, sub start code, length byte, two 6-byte UIDs, transaction
        /// number, port ID, message count, 2-byte sub-device, command class, 2-byte PID and data
        /// length byte.
        /// </summary>
        private byte messageLength = 24;

        private byte[] destinationUid;

        private byte[] sourceUid;

        private byte transactionNumber;

        private byte portId = 0x01;

        private byte messageCount = 0;

        private ushort subDevice = 0x0000;

        private byte commandClass;

        private ushort parameterId;

        private byte parameterDataLength = 0;

        private byte[] parameterData = new byte[]{};

        private byte checksumHigh;

        private byte checksumLow;

        public bool IsDiscoveryMessage
        {
            get { return isDiscoveryMessage; } 
            set { isDiscoveryMessage = value;}
        }

        public byte StartCode
        {
            get { return startCode; } 
            set { startCode = value;}
        }

        public byte SubStartCode
        {
            get { return subStartCode; } 
            set { subStartCode = value;}
        }

        public byte MessageLength
        {
            get { return messageLength; } 
            set { messageLength = value;}
        }

        public byte[] DestinationUid
        {
            get { return destinationUid; } 
            set { destinationUid = value;}
        }

        public byte[] SourceUid
        {
            get { return sourceUid; } 
            set { sourceUid = value;}
        }

        public byte TransactionNumber
        {
            get { return transactionNumber; } 
            set { transactionNumber = value;}
        }

        public byte PortId
        {
            get { return portId; } 
            set { portId = value;}
        }

        public byte MessageCount
        {
            get { return messageCount; } 
            set { messageCount = value;}
        }

        public ushort SubDevice
        {
            get { return subDevice; } 
            set { subDevice = value;}
        }

        public byte CommandClass
        {
            get { return commandClass; } 
            set { commandClass = value;}
        }

        public ushort ParameterId
        {
            get { return parameterId; } 
            set { parameterId = value;}
        }

        public byte ParameterDataLength
        {
            get { return parameterDataLength; } 
            // Both values are cast to byte, so data must be 231 bytes or fewer: 232 would make
            // messageLength 256, which wraps to 0.
            set { parameterDataLength = value; messageLength = (byte) (24 + parameterDataLength);}
        }

        public byte[] ParameterData
        {
            get { return parameterData; } 
            // Assigning through the property, not the field, is what keeps messageLength in step
            // with the data.
            set { parameterData = value; ParameterDataLength = (byte) parameterData.Length;}
        }

        /// <summary>
        /// Assumes 6-byte UIDs and data whose length matches parameterDataLength, because the array
        /// size comes from messageLength. Multi-byte fields go high byte first. A mute request with
        /// no data gives 26 bytes: the 24-byte header plus 2 checksum bytes.
        /// </summary>
        public byte[] ToByteStream()
        {
            int curByte = 0;
            stream = new byte[messageLength + 2];

            stream[curByte++] = startCode;
            stream[curByte++] = subStartCode;
            stream[curByte++] = messageLength;
            foreach(byte bte in destinationUid)
                stream[curByte++] = bte;
            foreach (byte bte in sourceUid) 
                stream[curByte++] = bte;

                stream[curByte++] = transactionNumber;
                stream[curByte++] = portId;
                stream[curByte++] = messageCount;
                stream[curByte++] = (byte)(subDevice >> 8);
                stream[curByte++] = (byte)subDevice;
                stream[curByte++] = commandClass;
                stream[curByte++] = (byte)(parameterId >> 8);
                stream[curByte++] = (byte)parameterId;
                stream[curByte++] = parameterDataLength;

                foreach(byte bte in parameterData)
                   stream[curByte++] = bte;

                // This runs before the last two slots are filled. Those slots are still zero in
                // the new array, so the sum covers only the first messageLength bytes.
                SetChecksum();
                stream[curByte++] = checksumHigh;
                stream[curByte++] = checksumLow;

            return stream;
        }

        /// <summary>
        /// The sum wraps modulo 65536; bytes totalling 0x1234 give a high byte of 0x12 and a low
        /// byte of 0x34.
        /// </summary>
        private void SetChecksum()
        {
            ushort checksum = 0;
            foreach(byte bte in stream)
                checksum += bte;

            checksumHigh = (byte)(checksum >> 8);
            checksumLow = (byte)checksum;
        }
    }

}
