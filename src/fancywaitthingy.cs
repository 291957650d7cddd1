using System;
using System.ComponentModel;
using System.Drawing;
using System.Net.Sockets;
using System.Windows.Forms;

namespace ZY_viewer
{
    /// <summary>
    /// Borderless topmost wait window; only one instance exists at a time, held in the static
    /// splashForm.
    /// </summary>
    public class fancywaitthingy : Form
    {

        public fancywaitthingy()
        {
            InitializeComponent();
        }
        

        #region "Splash code"

        // Splash screen indicator
        private static fancywaitthingy splashForm = null;

        // Here comes the thread delegate
        private delegate void CloseDelegate();

        /// <summary>
        /// Create a splash screen for given parent
        /// </summary>
        /// <param name="parenttl">Top Left position of the parent</param>
        /// <param name="size">Parent size</param> 
        public static void MakeSplashScreen(Point parenttl, Size size)
        {
            // return if we have an active store
            if (splashForm != null) return;

            // create the splash screen (define all flags in constructor)
            splashForm = new fancywaitthingy();

            // center the splash screen
            splashForm.Location = new Point(parenttl.X + (size.Width - splashForm.Size.Width) / 2, parenttl.Y + (size.Height - splashForm.Size.Height) / 2);

        }

        /// <summary>
        /// Display the splash screen
        /// </summary>
        public static void ShowSplashScreen()
        {
            // show splash screen on own thread, otherwise it will stop with parent
            System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(ShowForm));
            // Background thread so the wait window never keeps the process alive after the main
            // form exits.
            t.IsBackground = true;
            // Windows Forms needs a single-threaded apartment for its message loop on the new
            // thread.
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// Create a thread to show the form
        /// </summary>
        static private void ShowForm()
        {
            // the message loop starts now, for the splash form it is really needed
            Application.Run(splashForm);
        }

        /// <summary>
        /// Close the form
        /// </summary>
        public static void CloseForm()
        {
            // Invoke needs the window handle, which the splash thread may not have made yet.
            while (!splashForm.IsHandleCreated)
                System.Threading.Thread.Sleep(10);

            //we need to invoke the method as the thread we want to
            //close is not our thread
            splashForm.Invoke(new CloseDelegate(CloseFormInternal));

            // Cleared only after the invoked close has run, so a later MakeSplashScreen can create
            // a fresh window.
            splashForm = null;
        }

        /// <summary>
        /// Runs on the splash thread through Invoke; closing the form ends its Application.Run loop
        /// there.
        /// </summary>
        private static void CloseFormInternal()
        {
            splashForm.Close();
        }

        #endregion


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

        private PictureBox pbfancy;
        private BackgroundWorker backgroundWorker;

        //NOTE: The following procedure is required by the Windows Form Designer
        //It can be modified using the Windows Form Designer.
        //Do not modify it using the code editor.
        private void InitializeComponent()
        {
            this.pbfancy = new System.Windows.Forms.PictureBox();
            this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
            ((System.ComponentModel.ISupportInitialize)(this.pbfancy)).BeginInit();
            this.SuspendLayout();
            // 
            // pbfancy
            // 
            this.pbfancy.Image = global::ZY_viewer.Properties.Resources.laufbalken;
            this.pbfancy.Location = new System.Drawing.Point(12, 2);
            this.pbfancy.Name = "pbfancy";
            this.pbfancy.Size = new System.Drawing.Size(256, 25);
            this.pbfancy.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbfancy.TabIndex = 0;
            this.pbfancy.TabStop = false;
            // 
            // backgroundWorker
            // 
            this.backgroundWorker.WorkerReportsProgress = true;
            this.backgroundWorker.WorkerSupportsCancellation = true;
            // 
            // fancywaitthingy
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.WindowFrame;
            this.ClientSize = new System.Drawing.Size(281, 29);
            this.Controls.Add(this.pbfancy);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "fancywaitthingy";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Bitte warten...";
            this.TopMost = true;
            this.UseWaitCursor = true;
            this.Load += new System.EventHandler(this.fancywaitthingy_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pbfancy)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private void fancywaitthingy_Load(object sender, EventArgs e)
        {
            // Moves the picture to a 2 pixel margin and sizes the window to fit it, e.g. a 256x25
            // image gives a 260x29 client area.
            pbfancy.Location = new Point(2, 2);
            this.ClientSize = new System.Drawing.Size(pbfancy.Width + 4, pbfancy.Height + 4);
        }
    }
}
