/*
 * Drives the main window through each user job as xUnit facts: every test opens a viewer, which
 * starts the in-process stbox.receiver once and shows mainform, then fills boxes, clicks buttons
 * and waits until the status label, a list or the receiver's log shows the expected result. Log
 * checks take viewer.mark before the action and read only lines printed after it, so lines from
 * earlier tests never match. Tests that need data to survive from one window to the next open the
 * second viewer with fresh set to false, so both windows use the same data folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZY_viewer.Tests
{
    /// <summary>
    /// One test a job, from the main window against the receiver stand-in.
    /// </summary>
    public class jobtests
    {
        /// <summary>
        /// Resolves four folders up from the test binary folder to stubs/player, so the path holds
        /// only while the build output keeps that depth under the repository; the watch test types
        /// it into the player box.
        /// </summary>
        private static readonly string player = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/player"));

        [Fact]
        public void start_shows_the_saved_program_list_under_a_dated_title()
        {
            // A new data folder comes first, so the program list saved next is the only one the
            // window can load.
            viewer.freshdata();
            stboxdata saved = new stboxdata();
            saved.programs.Add(new stboxprogram { ProgramId = "00000000100101", ProgramName = "Saved One" });
            saved.SaveToFileProgram();
            // Passing false keeps that folder, so the constructor does not swap it out before
            // mainform reads the saved list.
            using (viewer v = new viewer(false))
            {
                // The pattern is anchored at both ends, so a title ending in " 1.4" matches and
                // one ending in " 1.4.2" does not.
                Assert.Matches(@"^ZY viewer \d+\.\d+$", v.form.Text);
                Assert.Equal(new[] { "Saved One" }, v.names());
            }
            // Closed at once, before its thread has made the window.
            fancywaitthingy.MakeSplashScreen(Point.Empty, new Size(800, 600));
            fancywaitthingy.ShowSplashScreen();
            fancywaitthingy.CloseForm();
        }

        [Fact]
        public void find_puts_the_announced_location_into_the_empty_address_box()
        {
            // There is no connect here: the address box starts empty, and the test waits for the
            // window's own SSDP search to fill in the location the in-process receiver announces.
            using (viewer v = new viewer())
                v.waitfor(() => v.find<TextBox>("tbaddress").Text == "http://127.0.0.1/description.xml", "the SSDP find");
        }

        [Fact]
        public void connect_shows_the_announcement()
        {
            using (viewer v = new viewer())
            {
                v.connect("http://127.0.0.1/description.xml");
                // Only the first line of the status is checked, which is the announcement's model
                // line followed by a newline.
                v.waitfor(() => v.status.StartsWith("ZY stand-in receiver FW 1.01.300 (0)\n"), "the announcement");
            }
        }

        [Fact]
        public void connect_says_when_the_receiver_is_not_found_or_does_not_answer()
        {
            using (viewer v = new viewer())
            {
                // The .invalid top-level name never resolves, so this message is asserted straight
                // after the click, with no wait.
                v.find<TextBox>("tbaddress").Text = "nosuchbox.invalid";
                v.click("btconnect");
                Assert.Contains("The receiver nosuchbox.invalid was not found.", v.status);
                // The stand-in listens on 127.0.0.1 only.
                v.find<TextBox>("tbaddress").Text = "127.0.0.2";
                v.click("btconnect");
                v.waitfor(() => v.status.Contains("The receiver did not answer."), "the refused connection");
            }
        }

        [Fact]
        public void lists_are_requested_in_turn_and_shown_with_the_lock_flags()
        {
            using (viewer v = new viewer())
            {
                // Taken before connect, so the comparison sees only the requests made by this
                // connection.
                int mark = viewer.mark();
                v.connect();
                Assert.Equal(new[] { "News 24 HD", "Movie One", "Sports Two", "Jazz Radio", "Kids Channel", "Classic Radio" }, v.names());
                Assert.Contains("Password lock: True, installation lock: False, edit channel lock: True", v.status);
                // Takes the text between the first pair of double quotes in each new log line, so
                // the order of the requests themselves is asserted, one after another.
                Assert.Equal(new[] { "998", "1", "2", "0", "3" },
                    viewer.seen(mark).Select(x => x.Split('"')[1]).ToArray());
            }
        }

        [Fact]
        public void list_style_tv_leaves_out_the_radio_programs()
        {
            using (viewer v = new viewer())
            {
                v.connect();
                // Index 1 is the TV style, so the two radio programs drop out and the rest keep
                // their order.
                v.find<ComboBox>("cbliststyle").SelectedIndex = 1;
                Assert.Equal(new[] { "News 24 HD", "Movie One", "Sports Two", "Kids Channel" }, v.names());
            }
        }

        [Fact]
        public void a_favourite_marked_in_one_window_is_listed_in_the_next()
        {
            using (viewer v = new viewer())
            {
                v.connect();
                v.select("Movie One");
                // Checking cbfav2 marks the selected program; disposing the window must then save
                // the list, because the next window keeps the same data folder.
                v.find<CheckBox>("cbfav2").Checked = true;
            }
            using (viewer v = new viewer(false))
            {
                // Style 3 keeps only programs in the second favourite list, so Movie One alone
                // should remain.
                v.find<ComboBox>("cbliststyle").SelectedIndex = 3;
                Assert.Equal(new[] { "Movie One" }, v.names());
            }
        }

        [Fact]
        public void guide_lists_the_events_of_the_selected_program()
        {
            using (viewer v = new viewer())
            {
                v.connect();
                v.click("btguide");
                // With no program selected, the guide button only reports in the status.
                Assert.Contains("Select a program first.", v.status);
                v.select("Sports Two");
                v.click("btguide");
                ListBox guide = v.find<ListBox>("lbguide");
                v.waitfor(() => guide.Items.Count == 2, "the guide");
                // The receiver's guide depends on the current hour, so the expected first line is
                // built from the clock. At 14:05 it reads "14:00 - 14:30  Sports Two at 14:00:
                // ...". HH is zero padded but Hour is not, so at 9:05 the line reads "09:00 -
                // 09:30  Sports Two at 9:00: ...".
                string hour = DateTime.Now.ToString("HH");
                Assert.Equal(hour + ":00 - " + hour + ":30  Sports Two at " + DateTime.Now.Hour + ":00: Part 1 of the day on Sports Two.", guide.Items[0]);
            }
        }

        [Fact]
        public void switch_sends_the_program_and_its_type()
        {
            using (viewer v = new viewer())
            {
                v.connect();
                v.select("Jazz Radio");
                int mark = viewer.mark();
                v.click("btswitch");
                // The receiver must log the selected radio program's id together with TvState 1.
                v.waitforbox(mark, "switched to 00000000200202 (TvState 1)");
            }
        }

        [Fact]
        public void watch_opens_the_stream_and_the_player_and_stop_tears_it_down()
        {
            using (viewer v = new viewer())
            {
                v.connect();
                v.select("Kids Channel");
                // Setting Text instead of an index points the window at the stub player
                // executable.
                v.find<ComboBox>("cbplayer").Text = player;
                int mark = viewer.mark();
                v.click("btwatch");
                // SETUP must carry the program's tuning query, and PLAY the stream path; only the
                // prefix is matched, because the stream id follows it.
                v.waitforbox(mark, "RTSP SETUP rtsp://127.0.0.1:554/?alisatid=2&freq=10719&pol=v&msys=dvbs&mtype=qpsk&ro=0.35");
                v.waitforbox(mark, "RTSP PLAY rtsp://127.0.0.1:554/stream=");
                Assert.Contains("Watching Kids Channel.", v.status);
                // Stop must send a teardown for the same satellite query.
                v.click("btstop");
                v.waitforbox(mark, "RTSP TEARDOWN rtsp://127.0.0.1:554/?alisatid=2");
            }
        }

        [Fact]
        public void a_missing_player_is_named_and_closing_the_window_tears_the_stream_down()
        {
            int mark;
            using (viewer v = new viewer())
            {
                v.connect();
                v.select("News 24 HD");
                // Index 0 names a player that cannot be found here, so watch reports the missing
                // executable, yet the stream is still set up and played.
                v.find<ComboBox>("cbplayer").SelectedIndex = 0;
                mark = viewer.mark();
                v.click("btwatch");
                Assert.Contains("Can not find the Player executable!", v.status);
                v.waitforbox(mark, "RTSP PLAY");
            }
            // The using block has disposed the window by now, so a teardown in the log shows that
            // closing the window ends the stream.
            Assert.Contains(viewer.seen(mark), x => x.StartsWith("RTSP TEARDOWN"));
        }
    }
}
