/*
 * Harness that drives mainform: the constructor starts the shared stbox.receiver once per process,
 * can give the program a fresh data folder, then builds and shows the window. Helpers find
 * controls by name anywhere in the window, click buttons, and read the status label and program
 * list. They wait by pumping the Windows Forms message loop until a condition holds. mark and seen
 * read the receiver's log under its lock, so tests see only lines printed after a point. Tests
 * never run in parallel, since the receiver, the log and XDG_CONFIG_HOME are shared by all of
 * them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZY_viewer.Tests
{
    /// <summary>
    /// The main window as Program.Main starts it, against the receiver stand-in that runs once in
    /// this process. Needs stubs/netns and a display: without them it fails.
    /// </summary>
    public class viewer : IDisposable
    {
        /// <summary>
        /// Static, so every test and every window talks to one receiver; started keeps Start from
        /// being called a second time.
        /// </summary>
        public static readonly stbox.receiver box = new stbox.receiver();
        private static bool started;
        public mainform form;

        public viewer(bool fresh = true)
        {
            insidenetns();
            if (!started)
                box.Start();
            started = true;
            if (fresh)
                freshdata();
            // mainform's type initialisation is where Windows Forms first opens the display. On
            // failure, the error is rethrown with the DISPLAY value, whether its X socket exists,
            // and which Xvfb processes run.
            try
            {
                form = new mainform();
            }
            catch (TypeInitializationException e)
            {
                throw new InvalidOperationException(nodisplay() + e.GetBaseException().Message);
            }
            form.Show();
        }

        /// <summary>
        /// What the display looked like when Windows Forms could not open it.
        /// </summary>
        private static string nodisplay()
        {
            string display = Environment.GetEnvironmentVariable("DISPLAY") ?? "";
            // From DISPLAY ":1.0" the socket is /tmp/.X11-unix/X1, with the colon and the screen
            // part after the dot dropped.
            string socket = "/tmp/.X11-unix/X" + display.TrimStart(':').Split('.')[0];
            // Keeps the process folders whose comm file reads Xvfb; folders that cannot be read
            // count as no match.
            string[] xvfb = Directory.GetDirectories("/proc").Where(p =>
            {
                try { return File.ReadAllText(p + "/comm").Trim() == "Xvfb"; }
                catch (Exception) { return false; }
            }).Select(Path.GetFileName).ToArray();
            return "DISPLAY=" + display + ", " + socket + (File.Exists(socket) ? " is there" : " is missing") + ", Xvfb pids: " + string.Join(" ", xvfb) + ". ";
        }

        public static void insidenetns()
        {
            // Every window and socket test fails here unless ZY_NETNS is 1.
            Assert.True(Environment.GetEnvironmentVariable("ZY_NETNS") == "1", "run the tests inside stubs/netns");
        }

        /// <summary>
        /// Points the data folder (XDG_CONFIG_HOME under Mono) at a new temporary folder.
        /// </summary>
        public static void freshdata()
        {
            // The GUID makes each folder unique, and the variable affects only code that reads it
            // after this point.
            string dir = Path.Combine(Path.GetTempPath(), "zy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        public T find<T>(string name) where T : Control
        {
            // Searches all nested controls; Single throws if the name matches no control or more
            // than one.
            return (T)form.Controls.Find(name, true).Single();
        }

        public void click(string name)
        {
            find<Button>(name).PerformClick();
        }

        public string status
        {
            get { return find<Label>("lbstatus").Text; }
        }

        public string[] names()
        {
            return find<ListBox>("lbprograms").Items.Cast<stboxprogram>().Select(x => x.DisplayName).ToArray();
        }

        public void waitfor(Func<bool> done, string what)
        {
            // Waits up to fifteen seconds; each round pumps pending window messages so the form's
            // handlers can run on this thread, then sleeps 20 ms.
            DateTime end = DateTime.Now.AddSeconds(15);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static int mark()
        {
            // The log count at this moment; seen(mark) later returns only the lines added after
            // it.
            lock (box.log)
                return box.log.Count;
        }

        /// <summary>
        /// The lines the receiver stand-in printed since mark.
        /// </summary>
        public static string[] seen(int mark)
        {
            lock (box.log)
                return box.log.Skip(mark).ToArray();
        }

        public void waitforbox(int mark, string start)
        {
            // A prefix match, so the caller can leave out the varying tail of a line.
            waitfor(() => seen(mark).Any(x => x.StartsWith(start)), start);
        }

        public void connect(string address = "127.0.0.1")
        {
            find<TextBox>("tbaddress").Text = address;
            click("btconnect");
            // Connect counts as done once the status shows the lock flags, which the tests treat
            // as the end of the list requests.
            waitfor(() => status.Contains("Password lock"), "the lists");
        }

        public stboxprogram select(string name)
        {
            ListBox l = find<ListBox>("lbprograms");
            // First throws if no item has that display name.
            l.SelectedItem = l.Items.Cast<stboxprogram>().First(x => x.DisplayName == name);
            return (stboxprogram)l.SelectedItem;
        }

        public void Dispose()
        {
            // Close before Dispose, so the window goes through closing as it would on a user
            // close; the tests rely on this to save favourites and tear the stream down.
            form.Close();
            form.Dispose();
            Application.DoEvents();
        }
    }
}
