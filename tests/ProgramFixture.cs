using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Impostor.Tests
{
    /// <summary>
    /// Starts the program once, through its own Main, as a user would; Transport binds its ports
    /// once per process, so every test shares this window.
    /// </summary>
    public class ProgramFixture
    {
        public UpdateForm Window { get; private set; }

        public ProgramFixture()
        {
            Thread ui = new Thread(() => typeof(UpdateForm).Assembly.EntryPoint.Invoke(null, null));
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Window = Wait.For(() => Application.OpenForms.OfType<UpdateForm>().FirstOrDefault(), 30);
            Wait.For(() => Window.IsHandleCreated && Window.Visible, 30);
            FirstTitle = OnUi(() => Window.Text);
            FirstStatus = Status;
        }

        /// <summary>
        /// The window's title and status as it opened, before any test used it.
        /// </summary>
        public string FirstTitle { get; private set; }
        public string FirstStatus { get; private set; }

        /// <summary>
        /// Runs f on the window's thread.
        /// </summary>
        public T OnUi<T>(Func<T> f)
        {
            return (T)Window.Invoke(f);
        }

        public Control Find(string name)
        {
            return OnUi(() => Window.Controls.Find(name, true).Single());
        }

        public string Status
        {
            get { return OnUi(() => Find("statusLabel").Text); }
        }
    }

    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    public static class Wait
    {
        /// <summary>
        /// Polls f until it gives a value other than null or false, or fails the test after the
        /// given seconds.
        /// </summary>
        public static T For<T>(Func<T> f, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                T value = f();
                if (value != null && !value.Equals(false))
                {
                    return value;
                }
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("Nothing came within " + seconds + " s.");
                }
                Thread.Sleep(200);
            }
        }
    }
}
