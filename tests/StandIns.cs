using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Impostor.Tests
{
    /// <summary>
    /// Starts the stand-ins from stubs/ and makes firmware files with stubs/make-firmware.py.
    /// </summary>
    public static class StandIns
    {
        public static readonly string Stubs = FindStubs();
        public static readonly string Work = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "crmx-tests-" + Process.GetCurrentProcess().Id)).FullName;

        private static string FindStubs()
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
            {
                folder = folder.Parent;
            }
            return Path.Combine(folder.FullName, "stubs");
        }

        /// <summary>
        /// Starts a stand-in and waits for its first line, which it prints once it is ready.
        /// </summary>
        public static Process Start(string script, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Stubs, script), arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process process = Process.Start(info);
            process.StandardOutput.ReadLine();
            return process;
        }

        /// <summary>
        /// Ends a stand-in as Ctrl-C would, so that it takes its port or its network with it.
        /// </summary>
        public static void Stop(Process process)
        {
            if (!process.HasExited)
            {
                Signal(process, "TERM");
                process.WaitForExit(10000);
            }
        }

        /// <summary>
        /// Sends the stand-in a signal: STOP holds it, as a device that stops answering; CONT lets
        /// it go on.
        /// </summary>
        public static void Signal(Process process, string signal)
        {
            Process.Start("kill", "-" + signal + " " + process.Id).WaitForExit();
        }

        /// <summary>
        /// What a command prints.
        /// </summary>
        public static string Output(string command, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(command, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                return process.StandardOutput.ReadToEnd();
            }
        }

        /// <summary>
        /// Runs the job while the stand-in runs, and stops it after.
        /// </summary>
        public static void Running(Process process, Action job)
        {
            try
            {
                job();
            }
            finally
            {
                Stop(process);
            }
        }

        public static string Firmware(string name, string arguments)
        {
            string path = Path.Combine(Work, name);
            Process.Start(Path.Combine(Stubs, "make-firmware.py"), arguments + " " + path).WaitForExit();
            return path;
        }
    }

    /// <summary>
    /// What a user sees and does in the window.
    /// </summary>
    public static class User
    {
        /// <summary>
        /// Waits for a device in the Device list: "Product (version)", or any version of a product
        /// given as "Product (".
        /// </summary>
        public static object Device(ProgramFixture program, string label)
        {
            return Wait.For(() => program.OnUi(() =>
                ((ComboBox)program.Find("comboBox1")).Items.Cast<object>().FirstOrDefault(item =>
                    label.EndsWith("(") ? item.ToString().StartsWith(label) : item.ToString() == label)), 90);
        }

        public static void WaitUntilGone(ProgramFixture program, string label)
        {
            Wait.For(() => program.OnUi(() =>
                ((ComboBox)program.Find("comboBox1")).Items.Cast<object>()
                    .All(item => item.ToString() != label)), 90);
        }

        /// <summary>
        /// Picks the device and presses a button, without waiting for what the button does.
        /// </summary>
        public static void Press(ProgramFixture program, string label, string button)
        {
            object device = Device(program, label);
            program.Window.BeginInvoke(new Action(() =>
            {
                ((ComboBox)program.Find("comboBox1")).SelectedItem = device;
                ((Button)program.Find(button)).PerformClick();
            }));
        }

        /// <summary>
        /// Picks the device, presses "Choose firmware file" and chooses the file in the dialog.
        /// </summary>
        public static void ChooseFirmware(ProgramFixture program, string label, string file)
        {
            Press(program, label, "button1");
            Form dialog = Wait.For(() => OtherForm(program, "Open"), 30);
            dialog.Invoke(new Action(() =>
            {
                // The file name box: the one plain ComboBox that takes typing.
                Control name = Controls(dialog).OfType<ComboBox>()
                    .First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
                name.Text = file;
                Controls(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
            }));
        }

        /// <summary>
        /// Waits for a message box that says text and answers it with the given button.
        /// </summary>
        public static void Answer(ProgramFixture program, string text, DialogResult answer)
        {
            Form box = Wait.For(() => OtherForm(program, text), 120);
            box.Invoke(new Action(() => box.DialogResult = answer));
        }

        public static void WaitForStatus(ProgramFixture program, string status, int seconds)
        {
            Wait.For(() => program.Status == status, seconds);
        }

        /// <summary>
        /// A dialog of the program's (not the main window) that holds the given text: a button's,
        /// or a message box's message.
        /// </summary>
        private static Form OtherForm(ProgramFixture program, string text)
        {
            return program.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form =>
                form != program.Window && form.Visible && (Controls(form).Any(c => c.Text.Replace("&", "") == text)
                    || Fields(form).Contains(text))));
        }

        private static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (Control child in Controls(control))
                {
                    yield return child;
                }
            }
        }

        // Mono's message box draws its text itself and keeps it in a field.
        private static IEnumerable<string> Fields(Form form)
        {
            return form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(form));
        }
    }
}
