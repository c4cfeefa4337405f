using System;
using System.Windows.Forms;

namespace Impostor
{
    /// <summary>
    /// Lists the transmitters that Transport hands it.
    /// </summary>
    public partial class TransmitterListForm : Form
    {
        public TransmitterListForm()
        {
            InitializeComponent();
        }

        public delegate void AddDeviceDelegate(Transmitter device);
        public delegate void TransmitterIsOnlineDelegate(Transmitter device);

        public void AddDevice(Transmitter device)
        {
            listBox1.Items.Add(device);
        }

        // Shows the transmitter again, with its settings as read after it came back online.
        public void TransmitterIsOnline(Transmitter device)
        {
            int index = listBox1.Items.IndexOf(device);
            if (index < 0)
            {
                listBox1.Items.Add(device);
            }
            else
            {
                listBox1.Items[index] = device;
            }
        }
    }
}
