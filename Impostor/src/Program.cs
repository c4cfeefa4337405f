using System;
using System.Windows.Forms;

namespace Impostor
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for dialogs such as OpenFileDialog.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new UpdateForm());
        }
    }
}
