/*
 * Finds a receiver from the announcements that udpreceivermonitor collects, connects to it over
 * UDP and TCP, and loads its satellites, transponders, program list and lock settings. It also
 * lets the user mark favourites, load a guide, switch the receiver's channel, and watch a program
 * through an RTSP session and an external player. Worker threads put packets into the shared
 * gsdataqueue. The 100 ms timer takes them on the UI thread, hands TCP answers to stboxdata and
 * then calls sendnext. Requests wait as closures in a list and go out one at a time: waiting is
 * set when one is sent and cleared by the next TCP packet. stopreceiver and stopwatching tear down
 * the old connection or stream before a new connect, a new watch or closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ZY_viewer
{
    /// <summary>
    /// The main window: creates the parts, starts their threads and joins them. Packets from the
    /// receiver are handled on the UI thread by the timer, and requests go out one at a time.
    /// </summary>
    public class mainform : Form
    {
        // Command numbers of the receiver
        private const int CMD_LOGIN = 10000;          // sent as request 998
        private const int CMD_PROGRAMS = 0;           // FromIndex, ToIndex
        private const int CMD_SATELLITES = 1;
        private const int CMD_TRANSPONDERS = 2;
        private const int CMD_PARENTALLOCK = 3;
        private const int CMD_GUIDE = 4;              // ProgramId
        private const int CMD_SWITCH = 1000;          // TvState, ProgramId
        /// <summary>
        /// The range 0 to 9999 goes as FromIndex and ToIndex, so one request asks for the whole
        /// program list at once.
        /// </summary>
        private const int PROGRAMS_FROM = 0;
        private const int PROGRAMS_TO = 9999;
        // client_port of the SETUP that RTSPClientThread sends
        private const string PLAYER_STREAM = "rtp://@:10022";

        /// <summary>
        /// Loaded from file in the constructor and saved after each favourite change and on
        /// closing; the timer fills it from TCP answers.
        /// </summary>
        private stboxdata data;
        private gsdataqueue queue = new gsdataqueue();
        private udpreceivermonitor ssdp = new udpreceivermonitor();
        private gsudpmonitor udpmon;
        private gstcpreceiver tcp;
        private RTSPClientThread rtsp;
        private playercontrol player = new playercontrol();
        private Thread ssdpthread, udpthread, tcpthread, rtspthread;

        /// <summary>
        /// Requests are sent in the order they were added. stopreceiver empties the list, so
        /// closures queued for an old connection never run against a new one.
        /// </summary>
        private List<Action> requests = new List<Action>();
        private bool waiting;                         // a request is out and its answer has not come
        /// <summary>
        /// Written by worker threads and read and cleared by the timer on the UI thread, which is
        /// why it is volatile.
        /// </summary>
        private volatile string threaderror;
        /// <summary>
        /// Null until a connect succeeds and again after stopreceiver; selectedprogram uses it as
        /// the test for being connected.
        /// </summary>
        private string receiverip;
        /// <summary>
        /// Once set, the timer stops searching the announcement list.
        /// </summary>
        private bool boxfound;
        /// <summary>
        /// True while lbprograms_SelectedIndexChanged sets the checkboxes, so cbfav_CheckedChanged
        /// does not take those changes as user edits and save them.
        /// </summary>
        private bool updating;

        /// <summary>
        /// The three lines shown in lbstatus, in this order.
        /// </summary>
        private string announcement = "";
        private string status = "";
        private string locks = "";

        public mainform()
        {
            InitializeComponent();
            this.Text = "ZY viewer " + gstools.RetrieveLinkerTimestamp();

            // The splash screen covers the time LoadFromFileEPG takes and is closed before the
            // form appears.
            fancywaitthingy.MakeSplashScreen(this.Location, this.Size);
            fancywaitthingy.ShowSplashScreen();
            data = new stboxdata();
            data.LoadFromFileEPG();
            fancywaitthingy.CloseForm();

            // Setting SelectedIndex raises cbliststyle_SelectedIndexChanged, which calls
            // showlists, so data must already be loaded at this point.
            cbliststyle.SelectedIndex = 0;
            cbplayer.SelectedIndex = 0;
            // The announcement listener runs for the whole life of the form and is joined only in
            // mainform_FormClosing.
            ssdpthread = startthread(ssdp.DoWork);
            // The timer starts last because its tick reads ssdp, queue and data.
            timer.Start();
        }

        #region "Windows Form Designer generated code"
        //Form overrides dispose to clean up the component list.
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        //Required by the Windows Form Designer
        private System.ComponentModel.IContainer components;

        private TextBox tbaddress;
        private Button btconnect;
        private Label lbstatus;
        private ComboBox cbliststyle;
        private ListBox lbprograms;
        private CheckBox cbfav1;
        private CheckBox cbfav2;
        private ComboBox cbplayer;
        private Button btwatch;
        private Button btstop;
        private Button btswitch;
        private Button btguide;
        private ListBox lbguide;
        private System.Windows.Forms.Timer timer;

        //NOTE: The following procedure is required by the Windows Form Designer
        //It can be modified using the Windows Form Designer.
        //Do not modify it using the code editor.
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tbaddress = new System.Windows.Forms.TextBox();
            this.btconnect = new System.Windows.Forms.Button();
            this.lbstatus = new System.Windows.Forms.Label();
            this.cbliststyle = new System.Windows.Forms.ComboBox();
            this.lbprograms = new System.Windows.Forms.ListBox();
            this.cbfav1 = new System.Windows.Forms.CheckBox();
            this.cbfav2 = new System.Windows.Forms.CheckBox();
            this.cbplayer = new System.Windows.Forms.ComboBox();
            this.btwatch = new System.Windows.Forms.Button();
            this.btstop = new System.Windows.Forms.Button();
            this.btswitch = new System.Windows.Forms.Button();
            this.btguide = new System.Windows.Forms.Button();
            this.lbguide = new System.Windows.Forms.ListBox();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // tbaddress
            // 
            this.tbaddress.Location = new System.Drawing.Point(12, 12);
            this.tbaddress.Name = "tbaddress";
            this.tbaddress.Size = new System.Drawing.Size(300, 20);
            this.tbaddress.TabIndex = 0;
            // 
            // btconnect
            // 
            this.btconnect.Location = new System.Drawing.Point(320, 10);
            this.btconnect.Name = "btconnect";
            this.btconnect.Size = new System.Drawing.Size(90, 23);
            this.btconnect.TabIndex = 1;
            this.btconnect.Text = "Connect";
            this.btconnect.Click += new System.EventHandler(this.btconnect_Click);
            // 
            // lbstatus
            // 
            this.lbstatus.Location = new System.Drawing.Point(12, 40);
            this.lbstatus.Name = "lbstatus";
            this.lbstatus.Size = new System.Drawing.Size(616, 52);
            this.lbstatus.TabIndex = 2;
            // 
            // cbliststyle
            // 
            this.cbliststyle.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbliststyle.Items.AddRange(new object[] {
            "All",
            "TV",
            "Favourites 1",
            "Favourites 2"});
            this.cbliststyle.Location = new System.Drawing.Point(12, 100);
            this.cbliststyle.Name = "cbliststyle";
            this.cbliststyle.Size = new System.Drawing.Size(150, 21);
            this.cbliststyle.TabIndex = 3;
            this.cbliststyle.SelectedIndexChanged += new System.EventHandler(this.cbliststyle_SelectedIndexChanged);
            // 
            // cbfav1
            // 
            this.cbfav1.Location = new System.Drawing.Point(180, 100);
            this.cbfav1.Name = "cbfav1";
            this.cbfav1.Size = new System.Drawing.Size(100, 21);
            this.cbfav1.TabIndex = 4;
            this.cbfav1.Text = "Favourites 1";
            this.cbfav1.CheckedChanged += new System.EventHandler(this.cbfav_CheckedChanged);
            // 
            // cbfav2
            // 
            this.cbfav2.Location = new System.Drawing.Point(290, 100);
            this.cbfav2.Name = "cbfav2";
            this.cbfav2.Size = new System.Drawing.Size(100, 21);
            this.cbfav2.TabIndex = 5;
            this.cbfav2.Text = "Favourites 2";
            this.cbfav2.CheckedChanged += new System.EventHandler(this.cbfav_CheckedChanged);
            // 
            // lbprograms
            // 
            this.lbprograms.DisplayMember = "DisplayName";
            this.lbprograms.Location = new System.Drawing.Point(12, 130);
            this.lbprograms.Name = "lbprograms";
            this.lbprograms.Size = new System.Drawing.Size(300, 290);
            this.lbprograms.TabIndex = 6;
            this.lbprograms.SelectedIndexChanged += new System.EventHandler(this.lbprograms_SelectedIndexChanged);
            // 
            // lbguide
            // 
            this.lbguide.Location = new System.Drawing.Point(320, 130);
            this.lbguide.Name = "lbguide";
            this.lbguide.Size = new System.Drawing.Size(308, 290);
            this.lbguide.TabIndex = 7;
            // 
            // cbplayer
            // 
            this.cbplayer.Items.AddRange(new object[] {
            "VLC",
            "SMPlayer"});
            this.cbplayer.Location = new System.Drawing.Point(12, 430);
            this.cbplayer.Name = "cbplayer";
            this.cbplayer.Size = new System.Drawing.Size(200, 21);
            this.cbplayer.TabIndex = 8;
            // 
            // btwatch
            // 
            this.btwatch.Location = new System.Drawing.Point(220, 428);
            this.btwatch.Name = "btwatch";
            this.btwatch.Size = new System.Drawing.Size(75, 23);
            this.btwatch.TabIndex = 9;
            this.btwatch.Text = "Watch";
            this.btwatch.Click += new System.EventHandler(this.btwatch_Click);
            // 
            // btstop
            // 
            this.btstop.Location = new System.Drawing.Point(300, 428);
            this.btstop.Name = "btstop";
            this.btstop.Size = new System.Drawing.Size(75, 23);
            this.btstop.TabIndex = 10;
            this.btstop.Text = "Stop";
            this.btstop.Click += new System.EventHandler(this.btstop_Click);
            // 
            // btswitch
            // 
            this.btswitch.Location = new System.Drawing.Point(380, 428);
            this.btswitch.Name = "btswitch";
            this.btswitch.Size = new System.Drawing.Size(75, 23);
            this.btswitch.TabIndex = 11;
            this.btswitch.Text = "Switch";
            this.btswitch.Click += new System.EventHandler(this.btswitch_Click);
            // 
            // btguide
            // 
            this.btguide.Location = new System.Drawing.Point(460, 428);
            this.btguide.Name = "btguide";
            this.btguide.Size = new System.Drawing.Size(75, 23);
            this.btguide.TabIndex = 12;
            this.btguide.Text = "Guide";
            this.btguide.Click += new System.EventHandler(this.btguide_Click);
            // 
            // timer
            // 
            this.timer.Interval = 100;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // mainform
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(640, 463);
            this.Controls.Add(this.tbaddress);
            this.Controls.Add(this.btconnect);
            this.Controls.Add(this.lbstatus);
            this.Controls.Add(this.cbliststyle);
            this.Controls.Add(this.cbfav1);
            this.Controls.Add(this.cbfav2);
            this.Controls.Add(this.lbprograms);
            this.Controls.Add(this.lbguide);
            this.Controls.Add(this.cbplayer);
            this.Controls.Add(this.btwatch);
            this.Controls.Add(this.btstop);
            this.Controls.Add(this.btswitch);
            this.Controls.Add(this.btguide);
            this.Name = "mainform";
            this.Text = "ZY viewer";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.mainform_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Runs work on a background thread. DoWork of gstcpreceiver and RTSPClientThread throws
        /// when nothing listens; the timer then shows that the receiver did not answer.
        /// </summary>
        private Thread startthread(ThreadStart work)
        {
            // Exceptions are caught so that a failing worker does not end the process. The message
            // reaches the user only through threaderror, because this thread may not touch the
            // controls.
            Thread t = new Thread(() =>
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    threaderror = "The receiver did not answer.";
                }
            });
            // A background thread does not keep the process alive, so closing can finish even if a
            // worker outlives its three-second join.
            t.IsBackground = true;
            t.Start();
            return t;
        }

        private void stopreceiver()
        {
            // Both workers are asked to stop before either is joined, so their shutdowns overlap.
            // Each join waits at most 3 seconds, and tcp is disposed only after that wait.
            if (udpmon != null)
                udpmon.RequestStop();
            if (tcp != null)
                tcp.RequestStop();
            if (udpthread != null)
                udpthread.Join(3000);
            if (tcpthread != null)
                tcpthread.Join(3000);
            if (tcp != null)
                tcp.Dispose();
            udpmon = null;
            tcp = null;
            receiverip = null;
            // A later connect therefore starts with an empty queue and login at its head.
            requests.Clear();
            waiting = false;
        }

        private void stopwatching()
        {
            // rtspthread is not joined here; only mainform_FormClosing waits for it.
            if (rtsp != null)
                rtsp.RequestStop();
            rtsp = null;
            player.closePlayer();
        }

        /// <summary>
        /// The next queued request goes out only when the answer to the one before has come.
        /// </summary>
        private void sendnext()
        {
            // The timer calls this every tick, so a request held back because tcp is not yet ready
            // goes out on a later tick. Example: after Connect five requests wait, and login goes
            // as soon as tcp.ready is true. The tick that brings its answer clears waiting and
            // sends the satellites request in the same tick.
            if (waiting || requests.Count == 0 || tcp == null || !tcp.ready)
                return;
            Action send = requests[0];
            requests.RemoveAt(0);
            // Only a TCP packet in timer_Tick or stopreceiver clears this flag, so a request
            // without an answer holds back all requests after it.
            waiting = true;
            send();
        }

        /// <summary>
        /// Returns the selected program, or null with a message when there is none or no receiver.
        /// </summary>
        private stboxprogram selectedprogram()
        {
            stboxprogram prg = lbprograms.SelectedItem as stboxprogram;
            // The receiver is checked first, so without a connection the message asks for that
            // even when a program is selected.
            if (receiverip == null)
                status = "Connect to the receiver first.";
            else if (prg == null)
                status = "Select a program first.";
            else
                return prg;
            showstatus();
            return null;
        }

        private void showstatus()
        {
            lbstatus.Text = announcement + "\n" + status + "\n" + locks;
        }

        private void showlists()
        {
            // The selection is kept across the rebuild and restored if the new display list still
            // holds the same program.
            stboxprogram selected = lbprograms.SelectedItem as stboxprogram;
            // The index follows the items of cbliststyle: 0 all, 1 TV, 2 and 3 the two favourite
            // lists.
            data.MakeDisplayList(cbliststyle.SelectedIndex);
            lbprograms.BeginUpdate();
            lbprograms.Items.Clear();
            lbprograms.Items.AddRange(data.display.ToArray());
            if (selected != null && data.display.Contains(selected))
                lbprograms.SelectedItem = selected;
            lbprograms.EndUpdate();
            // The selection may have been lost, so the guide is redrawn to match.
            showguide();
        }

        private void showguide()
        {
            lbguide.Items.Clear();
            stboxprogram prg = lbprograms.SelectedItem as stboxprogram;
            if (prg == null)
                return;
            // Events are matched by progno and shown in the order data.epg holds them.
            foreach (stboxEPG ev in data.epg.Where(x => x.progno == prg.ProgramId))
                lbguide.Items.Add(ev.starttime.ToString("HH:mm") + " - " + ev.endtime.ToString("HH:mm") + "  " + ev.title + ": " + ev.desc);
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            if (!boxfound && ssdp.bufferliste != null)
            {
                udpdata found = ssdp.bufferliste.Find(x => x.abcryptoboxfound);
                if (found != null)
                {
                    boxfound = true;
                    // The found address is filled in only when the box is empty, so an address the
                    // user typed is kept.
                    if (tbaddress.Text == "")
                        tbaddress.Text = found.location;
                }
            }

            bool tcpanswer = false;
            List<gsdata> packets = queue.bufferliste;
            if (packets.Count > 0)
            {
                // The whole list is taken and an empty one put in its place, so each packet is
                // handled once.
                queue.bufferliste = new List<gsdata>();
                foreach (gsdata g in packets)
                {
                    // Every packet is written to a file named by the running PacketNumber.
                    gstools.WriteBuffer2File(g.paket, g.paket.Length, (gstools.PacketNumber++).ToString());
                    // Any scrambled packet, whether a UDP announcement or the TCP login answer,
                    // only sets the model name. Unscrambled packets are parsed only when they came
                    // over TCP.
                    if (g.hasbeenscrambled)
                        announcement = new gslogininfo(g.paket).model_name;
                    else if (g.istcp)
                        data.HandlebySignatur(g.paket);
                    // Any TCP packet counts as the answer to the request that is out and frees the
                    // queue. A scrambled one is the login answer, so the status reports the
                    // connection.
                    if (g.istcp)
                    {
                        tcpanswer = true;
                        waiting = false;
                        if (g.hasbeenscrambled)
                            status = "Connected to " + receiverip + ".";
                    }
                    // The lock line is rebuilt from data, which the same iteration has just filled
                    // from this packet.
                    if (g.command == CMD_PARENTALLOCK)
                        locks = "Password lock: " + data.PasswordLock + ", installation lock: " + data.InstallationLock +
                            ", edit channel lock: " + data.EditChannelLock + ", settings lock: " + data.SettingsLock +
                            ", age rating: " + data.AgeRating;
                }
                // The lists are rebuilt at most once per tick, and only when TCP data came.
                if (tcpanswer)
                    showlists();
            }

            // A thread error replaces the status once and is then cleared.
            if (threaderror != null)
            {
                status = threaderror;
                threaderror = null;
            }
            // sendnext runs after the packets are handled, so the next request leaves in the same
            // tick its predecessor's answer arrived.
            sendnext();
            showstatus();
        }

        private void btconnect_Click(object sender, EventArgs e)
        {
            // Any earlier connection is torn down first, which also drops its queued requests.
            stopreceiver();
            udpmon = new gsudpmonitor();
            udpmon.sendername = tbaddress.Text;
            udpmon.dataqueuecontainer = queue;
            udpthread = startthread(udpmon.DoWork);
            // Blocks the UI thread, in 10 ms steps, until the monitor sets ready; the loop has no
            // time limit.
            while (!udpmon.ready)
                Thread.Sleep(10);

            // On failure receiverip stays null, so the other buttons refuse to act. udpmon is
            // stopped by the next stopreceiver.
            if (udpmon.error != 0)
            {
                status = "The receiver " + tbaddress.Text + " was not found.";
                showstatus();
                return;
            }

            // The address is read back from the monitor after it has run, not taken from the text
            // box.
            receiverip = udpmon.sendername;
            tcp = new gstcpreceiver();
            tcp.sendername = receiverip;
            tcp.dataqueuecontainer = queue;
            tcpthread = startthread(tcp.DoWork);
            // Login is queued first, and the list requests follow in the order they are added
            // here.
            requests.Add(() => tcp.sendmessage(CMD_LOGIN));
            requests.Add(() => tcp.sendmessage(CMD_SATELLITES));
            requests.Add(() => tcp.sendmessage(CMD_TRANSPONDERS));
            requests.Add(() => tcp.sendmessage(CMD_PROGRAMS, PROGRAMS_FROM, PROGRAMS_TO));
            requests.Add(() => tcp.sendmessage(CMD_PARENTALLOCK));
            status = "Connecting to " + receiverip + " ...";
            showstatus();
        }

        private void cbliststyle_SelectedIndexChanged(object sender, EventArgs e)
        {
            showlists();
        }

        private void lbprograms_SelectedIndexChanged(object sender, EventArgs e)
        {
            stboxprogram prg = lbprograms.SelectedItem as stboxprogram;
            updating = true;
            cbfav1.Checked = prg != null && prg.isfav1;
            cbfav2.Checked = prg != null && prg.isfav2;
            updating = false;
            showguide();
        }

        private void cbfav_CheckedChanged(object sender, EventArgs e)
        {
            stboxprogram prg = lbprograms.SelectedItem as stboxprogram;
            if (updating || prg == null)
                return;
            if (sender == cbfav1)
            {
                prg.isfav1 = cbfav1.Checked;
                // The index is the count after the flag is set, so the program goes to the end of
                // the list. Example: with three programs already in list 1, checking a fourth
                // gives fav1idx 4. Unchecking sets 0 and leaves the other indices as they are.
                prg.fav1idx = prg.isfav1 ? data.programs.Count(x => x.isfav1) : 0;
            }
            else
            {
                prg.isfav2 = cbfav2.Checked;
                prg.fav2idx = prg.isfav2 ? data.programs.Count(x => x.isfav2) : 0;
            }
            data.SaveToFileProgram();
            showlists();
        }

        private void btguide_Click(object sender, EventArgs e)
        {
            stboxprogram prg = selectedprogram();
            if (prg == null)
                return;
            // Old events are removed now. The guide fills again when the answer arrives, because
            // the answer triggers showlists and with it showguide.
            data.epg.RemoveAll(x => x.progno == prg.ProgramId);
            requests.Add(() => tcp.sendmessage(CMD_GUIDE, prg.ProgramId));
        }

        private void btswitch_Click(object sender, EventArgs e)
        {
            stboxprogram prg = selectedprogram();
            if (prg == null)
                return;
            // ProgramType goes as the TvState argument.
            requests.Add(() => tcp.sendmessage(CMD_SWITCH, prg.ProgramType, prg.ProgramId));
            status = "Switching the receiver to " + prg.DisplayName + ".";
            showstatus();
        }

        private void btwatch_Click(object sender, EventArgs e)
        {
            stboxprogram prg = selectedprogram();
            if (prg == null)
                return;
            // Only one stream at a time: the old session and player are closed before the new one
            // starts.
            stopwatching();
            rtsp = new RTSPClientThread();
            rtsp.url = data.getRtspUriQuery(prg, receiverip);
            rtsp.sendername = receiverip;
            // If the RTSP session fails, the error appears through threaderror on a later tick.
            rtspthread = startthread(rtsp.DoWork);
            status = "Watching " + prg.DisplayName + ".";
            try
            {
                // cbplayer is editable, so any text other than the two listed names is passed to
                // openAnyPlay as the player to start.
                if (cbplayer.Text == "VLC")
                    player.openVlc(PLAYER_STREAM);
                else if (cbplayer.Text == "SMPlayer")
                    player.openSMPLAYER(PLAYER_STREAM);
                else
                    player.openAnyPlay(cbplayer.Text, PLAYER_STREAM);
            }
            catch (ApplicationException ex)
            {
                // A player that cannot be started replaces the "Watching" message with its error.
                status = ex.Message;
            }
            showstatus();
        }

        private void btstop_Click(object sender, EventArgs e)
        {
            stopwatching();
            status = "Stopped.";
            showstatus();
        }

        private void mainform_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The timer is stopped first, so no tick runs while the parts are being torn down.
            timer.Stop();
            ssdp.RequestStop();
            stopwatching();
            stopreceiver();
            ssdpthread.Join(3000);
            if (rtspthread != null)
                rtspthread.Join(3000);
            // Saves the program data, favourites included, on every close.
            data.SaveToFileProgram();
        }
    }
}
