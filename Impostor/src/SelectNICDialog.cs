using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;

namespace Impostor
{
    /// <summary>
    /// Asks which of the machine's addresses the network sockets are bound to.
    /// </summary>
    public partial class SelectNICDialog : Form
    {
        public SelectNICDialog(List<IPAddress> possibleAddresses)
        {
            InitializeComponent();
            foreach (IPAddress address in possibleAddresses)
            {
                listBox1.Items.Add(address);
            }
            listBox1.SelectedIndex = 0;
        }

        public IPAddress SelectedIpAddress
        {
            get { return (IPAddress)listBox1.SelectedItem; }
        }
    }
}
