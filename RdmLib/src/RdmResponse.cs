/*
 * Parses the bytes read after a request into RDM response fields and decides IsValid. The
 * constructor trims one leading byte, reads fixed offsets up to the data length byte, checks that
 * the data and checksum fit, copies the data, then verifies the 16-bit sum. RdmProgrammer reads
 * ResponseType and ParameterData only after IsValid is true. On an invalid result the fields may
 * be partly filled or left at their defaults.
 */
using System;

namespace RdmLib
{
    public class RdmResponse
    {
        private byte[] stream = new byte[] {};

        /// <summary>
        /// Starts true, but the constructor always overwrites it.
        /// </summary>
        private bool isValid = true;
        public bool IsValid
        {
            get { return isValid; }
            set { isValid = value; }
        }

        private bool isDiscoveryResponse = false;
        public bool IsDiscoveryResponse
        {
            get { return isDiscoveryResponse; }
            set { isDiscoveryResponse = value; }
        }

        private byte startCode = E120.SC_RDM;
        public byte StartCode
        {
            get { return startCode; }
            set { startCode = value; }
        }

        private byte subStartCode = E120.SC_SUB_MESSAGE;
        public byte SubStartCode
        {
            get { return subStartCode; }
            set { subStartCode = value; }
        }

        private byte messageLength;
        public byte MessageLength
        {
            get { return messageLength; }
            set { messageLength = value; }
        }

        private byte[] destinationUid = new byte[6];
        public byte[] DestinationUid
        {
            get { return destinationUid; }
            set { destinationUid = value; }
        }

        private byte[] sourceUid = new byte[6];
        public byte[] SourceUid
        {
            get { return sourceUid; }
            set { sourceUid = value; }
        }

        private byte transactionNumber;
        public byte TransactionNumber
        {
            get { return transactionNumber; }
            set { transactionNumber = value; }
        }

        private byte responseType;
        public byte ResponseType
        {
            get { return responseType; }
            set { responseType = value; }
        }

        private byte messageCount = 0;
        public byte MessageCount
        {
            get { return messageCount; }
            set { messageCount = value; }
        }

        private ushort subDevice = 0x0000;
        public ushort SubDevice
        {
            get { return subDevice; }
            set { subDevice = value; }
        }

        private byte commandClass;
        public byte CommandClass
        {
            get { return commandClass; }
            set { commandClass = value; }
        }

        private ushort parameterId;
        public ushort ParameterId
        {
            get { return parameterId; }
            set { parameterId = value; }
        }

        private byte parameterDataLength = 0;
        public byte ParameterDataLength
        {
            get { return parameterDataLength; }
            // The public setter recomputes messageLength. The constructor writes the fields
            // directly, so a parsed object keeps the length byte it received.
            set { parameterDataLength = value; messageLength = (byte)(24 + parameterDataLength); }
        }

        private byte[] parameterData = new byte[] { };
        public byte[] ParameterData
        {
            get { return parameterData; }
            set { parameterData = value; }
        }

        private byte checksumHigh;
        private byte checksumLow;

        /// <summary>
        /// The first received byte is dropped so that index 0 is the start code. Fewer than 25
        /// input bytes, too few for the fields up to the PDL, are rejected before any parsing.
        /// </summary>
        public RdmResponse(byte[] stream)
        {
            if (stream.Length >= 25)
            {
                byte[] newStream = stream;
                stream = new byte[newStream.Length - 1];
                Array.Copy(newStream, 1, stream, 0, newStream.Length - 1);
                this.stream = stream;

                // Index 2 skips the start code and sub start code without comparing them to
                // SC_RDM.
                int index = 2;
                messageLength = stream[index++];
                for (int i = 0; i < 6; i++)
                    destinationUid[i] = stream[index++];
                for (int i = 0; i < 6; i++)
                    sourceUid[i] = stream[index++];

                transactionNumber = stream[index++];
                responseType = stream[index++];
                messageCount = stream[index++];

                // C# evaluates operands left to right, so the first index++ reads the high byte.
                subDevice = (ushort)((stream[index++] << 8) | stream[index++]);
                commandClass = stream[index++];
                parameterId = (ushort)((stream[index++] << 8) | stream[index++]);
                parameterDataLength = stream[index++];

                // The header ends at index 24. A reply with 2 data bytes needs 28 bytes after
                // trimming, or 29 as read. A shorter one is invalid and parameterData stays empty.
                if (index + parameterDataLength + 2 > stream.Length)
                {
                    isValid = false;
                    return;
                }

                parameterData = new byte[parameterDataLength];
                for (int i = 0; i < parameterDataLength; i++)
                    parameterData[i] = stream[index++];

                checksumHigh = stream[index++];
                checksumLow = stream[index++];
                isValid = VerifyChecksum();
            }
            else
            {
                isValid = false;
            }
        }

        /// <summary>
        /// Sums the first messageLength bytes of the trimmed stream, using the length byte as
        /// received rather than 24 plus the data length. If that byte points past the end, the
        /// exception is caught, its message printed, and the result is false. With messageLength 26
        /// it sums indices 0 to 25, which are the bytes just before the checksum when two data
        /// bytes are present.
        /// </summary>
        private bool VerifyChecksum()
        {
            try
            {
                ushort checksum = 0;
                for (int i = 0; i < this.messageLength; i++)
                {
                    checksum += stream[i];
                }
                return checksum == ((checksumHigh << 8) | checksumLow);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }
    }
}
