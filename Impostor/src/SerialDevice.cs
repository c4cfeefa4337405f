using System;

namespace Impostor
{
    public partial class UpdateForm
    {
        public class SerialDevice
        {
            public SerialDevice(String firmwareVersion, String connectedSerialPort, UInt32 productId, String label,
                String serialNumber)
            {
                this.FirmwareVersion = firmwareVersion;
                this.ConnectedSerialPort = connectedSerialPort;
                this.ProductId = productId;
                this.Label = label;
                this.SerialNumber = serialNumber;
                this.isCrmxChip = false;
            }

            public bool isCrmxChip { get; set; }
            public String FirmwareVersion { get; set; }
            public String ConnectedSerialPort { get; set; }
            public UInt32 ProductId { get; set; }
            public String Label { get; set; }
            public override String ToString() { return this.Label; }

            public long LastSeen { get; set; }
            public String SerialNumber { get; set; }
        }
    }
}
