using RdmLib;
using Xunit;

namespace Impostor.Tests
{
    public class RdmLibTests
    {
        [Fact]
        public void RequestFrameCarriesItsFieldsAndChecksum()
        {
            byte[] frame = new RdmRequest
            {
                DestinationUid = new byte[] { 0x4C, 0x55, 0, 0, 0, 2 },
                SourceUid = new byte[] { 0x4C, 0x55, 0xDE, 0xAD, 0xBE, 0xEF },
                TransactionNumber = 7,
                CommandClass = E120.SET_COMMAND,
                ParameterId = E120.ERASE_FLASH,
                ParameterData = new byte[] { 0xAB }
            }.ToByteStream();

            // A 24-byte header plus one data byte makes 25, and the two checksum bytes make 27.
            Assert.Equal(27, frame.Length);
            Assert.Equal(new byte[] { 0xCC, 0x01, 25 }, new[] { frame[0], frame[1], frame[2] });
            // Transaction 7, the default port id 1, message count 0, sub-device 0, command class
            // 0x30, parameter id 0x9003, data length 1, then the data.
            Assert.Equal(new byte[] { 7, 0x01, 0, 0, 0, 0x30, 0x90, 0x03, 1, 0xAB }, Slice(frame, 15, 10));
            int sum = 0;
            for (int i = 0; i < 25; i++)
            {
                sum += frame[i];
            }
            // The checksum is the 16-bit sum of all bytes before it, with the high byte first.
            Assert.Equal(sum & 0xFFFF, (frame[25] << 8) | frame[26]);
        }

        [Fact]
        public void ResponseDropsTheLeadingByteAndChecksItsChecksum()
        {
            // A reply is one extra byte, then a frame laid out as a request with the response
            // type where the port id stands.
            byte[] request = new RdmRequest
            {
                DestinationUid = new byte[] { 0x4C, 0x55, 0xDE, 0xAD, 0xBE, 0xEF },
                SourceUid = new byte[] { 0x4C, 0x55, 0, 0, 0, 2 },
                TransactionNumber = 9,
                PortId = E120.RESPONSE_TYPE_ACK,
                CommandClass = E120.DISCOVERY_COMMAND_RESPONSE,
                ParameterId = E120.DISC_MUTE,
                ParameterData = new byte[] { 0x00, 0x04 }
            }.ToByteStream();
            byte[] reply = new byte[request.Length + 1];
            request.CopyTo(reply, 1);

            RdmResponse response = new RdmResponse(reply);
            Assert.True(response.IsValid);
            Assert.Equal(E120.RESPONSE_TYPE_ACK, response.ResponseType);
            Assert.Equal(new byte[] { 0x00, 0x04 }, response.ParameterData);

            reply[reply.Length - 1] ^= 0x01;
            Assert.False(new RdmResponse(reply).IsValid);
            // Both slices end before the length the frame's header announces.
            Assert.False(new RdmResponse(Slice(reply, 0, 20)).IsValid);
            Assert.False(new RdmResponse(Slice(reply, 0, 24)).IsValid);
        }

        private static byte[] Slice(byte[] bytes, int start, int length)
        {
            byte[] part = new byte[length];
            System.Array.Copy(bytes, start, part, 0, length);
            return part;
        }
    }
}
