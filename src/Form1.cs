using System;
using System.Data;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;


namespace Tornetec
{
	public class Form1 : Form
	{
        System.ComponentModel.IContainer components = null;  
        IPEndPoint ipep;
        UdpClient newsock;
        IPEndPoint remote;
        Thread discoveryThread = null;

        /// <summary>
        /// Time of the last letter key; DateTime's default value makes the first key press count as
        /// after a long pause.
        /// </summary>
        DateTime lastLetterTime;
        /// <summary>
        /// Scan length in seconds; with two 500 ms ticks per second, 15 gives a progress maximum of
        /// 30.
        /// </summary>
        int scanSeconds = 15;

        protected override void Dispose(bool disposing)
        {
            if (disposing == true && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(443, 278);
            this.Name = "Form1";
            this.Text = "CH3HNAS Discovery Tools";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.Form1_Paint);
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyUp);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_Closing);
            this.ResumeLayout(false);

        }

        private DataGridView GridView1 = new DataGridView();
        private ProgressBar progressBar1 = new ProgressBar();
        private System.Windows.Forms.Timer scanTimer = new System.Windows.Forms.Timer();
        private Button scanButton = new Button();
        private Button adminButton = new Button();
        private Button closeButton = new Button();

        /// <summary>
        /// Slot n holds the IP shown in grid row n, so newRow can drop repeat replies from the same
        /// device; reset at the start of each scan.
        /// </summary>
        private string[] detectIPs = new string[32];
        
        private bool debug = false;
        private string debugPassword = "TORNETEC";
        private string typedLetters = "";

        public Form1()
		{
            InitializeComponent();
        }
        private void Form1_Load(object sender, EventArgs e)
        {
            // Turned off so the discovery thread can read the progress bar without marshalling to
            // the UI thread. Grid rows are added on the UI thread through Invoke.
            Control.CheckForIllegalCrossThreadCalls = false;
            this.Icon = Tornetec.Properties.Resources.Discovery_2;
            this.Text += "    ver " + Application.ProductVersion;

            // Lets the form's KeyUp handler see letters even while the grid has focus.
            this.KeyPreview = true;
          
            this.Controls.Add(GridView1);
            GridView1.ReadOnly = true;
            GridView1.AllowUserToAddRows = false;
            GridView1.AllowUserToDeleteRows = false;
            GridView1.AllowUserToOrderColumns = false;
            GridView1.CellDoubleClick += GridView1_CellDoubleClick;
            GridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            this.Controls.Add(progressBar1);
            progressBar1.Minimum = 0;
            // The timer ticks every 500 ms and adds 1 per tick, so a scan takes two ticks a second.
            progressBar1.Maximum = scanSeconds * 2;
            scanTimer.Interval = 500;
            scanTimer.Tick += new EventHandler(scanTimer_Tick);

            scanButton.Text = "Scan";
            scanButton.Click += new EventHandler(scanButton_Click);
            this.Controls.Add(scanButton);

            adminButton.Text = "Admin";
            adminButton.Click += new EventHandler(adminButton_Click);
            this.Controls.Add(adminButton);

            closeButton.Text = "Close";
            closeButton.Click += new EventHandler(closeButton_Click);
            this.Controls.Add(closeButton);
        }

        /// <summary>
        /// The button's own text records whether a scan is running: "Scan" starts one, anything
        /// else stops it.
        /// </summary>
        private void scanButton_Click(object sender, EventArgs e)
        {
            if (scanButton.Text == "Scan")
            {
                scanButton.Text = "Stop";
                progressBar1.Value = 0;

                // Removes rows from the end until the count reaches zero.
                int n = GridView1.Rows.Count;
                while (n != 0)
                {
                    GridView1.Rows.RemoveAt(n-1);
                    n = GridView1.Rows.Count;
                }
                detectIPs = new string[32];

                discoveryThread = new Thread(discovery);
                discoveryThread.Start();
                scanTimer.Start();
            }
            else
            {
                scanTimer.Stop();
                closeDiscovery();
                scanButton.Text = "Scan";
            }
        }
        private void adminButton_Click(object sender, EventArgs e)
        {
            DataGridViewRow selectRow = GridView1.CurrentRow;
            if (selectRow != null)
            {
                string ip = selectRow.Cells["IP"].Value.ToString();
                System.Diagnostics.Process.Start("http://" + ip);
            }
            else MessageBox.Show("Please select a device.");
        }
        private void closeButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        //Events
        private void GridView1_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks give a row or column index of -1 and are ignored.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
                adminButton_Click(sender, e);
 
        }
        /// <summary>
        /// Sizes the form, rebuilds the columns and starts a scan. Columns are cleared first
        /// because KeyUp calls this again after toggling debug.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            if (debug==true)
                this.Size = new Size(580, 400);
            else
                this.Size = new Size(475, 400);

            GridView1.Columns.Clear();
            GridView1.Columns.Add("IP", "IP Address");
            GridView1.Columns.Add("Name", "Name");
            GridView1.Columns.Add("Group", "Group Name");
            GridView1.Columns.Add("Version", "Version");
            if (debug==true)
                GridView1.Columns.Add("Model", "Model Name");
            
            scanButton_Click(sender, e);           
        }

        /// <summary>
        /// Adds a row only for an IP not yet in detectIPs, using the new row index as the slot. For
        /// example, the 33rd device gets n = 32, which reaches the length of 32, so the array grows
        /// to 64 before storing.
        /// </summary>
        void newRow(string ip, string name, string group, string ver, string mod)
        {
            if (Array.IndexOf(detectIPs, ip)==-1)
            {
                GridView1.Rows.Add();
                int n = GridView1.Rows.Count - 1;
                GridView1.Rows[n].Height = 20;
                GridView1.Rows[n].Cells["IP"].Value = ip;
                GridView1.Rows[n].Cells["Name"].Value = name;
                GridView1.Rows[n].Cells["Group"].Value = group;
                GridView1.Rows[n].Cells["Version"].Value = ver;
                if (debug==true)
                    GridView1.Rows[n].Cells["Model"].Value = mod;

                if (n >= detectIPs.Length)
                    Array.Resize(ref detectIPs, Math.Max(detectIPs.Length * 2, n + 1));
                detectIPs[n] = ip;
            }
        }
        /// <summary>
        /// Lays out controls from the window size. The grid is 30 px narrower and 120 px shorter
        /// than the form, and the progress bar sits directly below it. The buttons are placed right
        /// to left from the bar's right edge, 10 px apart. KeyUp calls this with a null argument,
        /// which is fine because e is not read.
        /// </summary>
        private void Form1_Paint(object sender, PaintEventArgs e)
        {
            int w = this.Width;
            int h = this.Height;

            this.GridView1.Location = new Point(10, 10);
            this.GridView1.Size = new Size(w - 30, h - 120);
            this.GridView1.BackgroundColor = Color.White;
            
            this.progressBar1.Location = new Point(GridView1.Left, GridView1.Top + GridView1.Height);
            this.progressBar1.Width = GridView1.Width;
            this.closeButton.Location = new Point(progressBar1.Left + progressBar1.Width - closeButton.Width, progressBar1.Top + progressBar1.Height+10);
            this.adminButton.Location = new Point(closeButton.Left - adminButton.Width - 10, closeButton.Top );
            this.scanButton.Location = new Point(adminButton.Left - scanButton.Width - 10, adminButton.Top);
        }
        /// <summary>
        /// With scanSeconds at 15, the 30th tick reaches the maximum and ends the scan.
        /// </summary>
        private void scanTimer_Tick(object sender, EventArgs e)
        {
            progressBar1.Value += 1;
            if (progressBar1.Value >= progressBar1.Maximum)
            {
                closeDiscovery();
                scanTimer.Stop();
                scanButton.Text = "Scan";
               MessageBox.Show("Search Finished!");
            }
        }
        /// <summary>
        /// Runs on its own thread so the blocking Receive calls do not freeze the window.
        /// </summary>
        private void discovery()
        {
            byte[] data = new Byte[1024];

            ipep = new IPEndPoint(IPAddress.Any, 14675);
            // Binds port 14675 on all interfaces. A second scan opens a new socket on the same
            // port, so the previous one has to be closed first, which the Stop path and the timer
            // do. Where the port can't be bound, the scan ends and shows the error.
            try { newsock = new UdpClient(ipep); }
            catch (SocketException ex)
            {
                this.Invoke(new MethodInvoker(delegate
                {
                    scanTimer.Stop();
                    scanButton.Text = "Scan";
                    MessageBox.Show(ex.Message);
                }));
                return;
            }

            // Receive blocks until a datagram arrives, so this condition is checked only between
            // datagrams. A quiet network leaves the thread waiting until closeDiscovery aborts it
            // and closes the socket.
            while (progressBar1.Value < progressBar1.Maximum)
            {
                // Reset before each Receive, which fills it with the sender's address; that
                // address becomes the row's IP.
                remote = new IPEndPoint(IPAddress.Any, 0);

                data = newsock.Receive(ref remote);
                string ip = remote.Address.ToString();
                char[] delimiterChars = { '\u0002' };
                string buf = System.Text.Encoding.ASCII.GetString(data, 0, data.Length);
                string[] words = buf.Split(delimiterChars);
                // A valid reply has at least four fields: tag, name, group and version. Fields
                // after the fourth are ignored.
                if (words.Length >= 4)
                {
                    string usage = words[0];
                    string name = words[1];
                    string group = words[2];
                    string vers = words[3];
                    // Only replies whose first field equals the expected tag are listed; the tag
                    // itself goes into the Model column when debug is on.
                    if (usage == "CH3HNAS")
                        this.Invoke(new MethodInvoker(delegate { newRow(ip, name, group, vers, usage); }));
                }
                else if (debug == true)
                {
                    // In debug mode a reply with fewer than four fields still appears, with its
                    // first field as the name.
                    this.Invoke(new MethodInvoker(delegate { newRow(ip, words[0], "", "", ""); }));
                }
            }
            newsock.Close();
            
        }
        /// <summary>
        /// Shared by Stop, the timer's end and form closing. The null checks cover calls made
        /// before any scan has started.
        /// </summary>
        private void closeDiscovery()
        {
            if (discoveryThread != null) discoveryThread.Abort();
            if (newsock != null) newsock.Close();
        }
        private void Form1_Closing(object sender, FormClosingEventArgs e)
        {
            closeDiscovery();
        }
        /// <summary>
        /// Collects letter keys into typedLetters, restarting after more than one second between
        /// letters. Once the collected length equals the password length, the sequence is compared
        /// and cleared either way, so a wrong attempt of that length starts over.
        /// </summary>
        private void Form1_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z)
            {
                TimeSpan pause = System.DateTime.Now.Subtract(lastLetterTime);
                if (pause.TotalSeconds > 1.0f) typedLetters = "";

                // For letter keys, KeyCode.ToString() gives one uppercase letter whether or not
                // Shift is held.
                typedLetters += e.KeyCode.ToString();
                if (typedLetters.Length == debugPassword.Length)
                {
                    if (typedLetters == debugPassword)
                    {
                        if (debug == true) debug = false; else debug = true;
                        // If a scan is running, this stops it, and the call to Form1_Shown then
                        // starts a fresh one with the new columns. If idle, this starts a scan and
                        // Form1_Shown's call then stops it, since the button text now reads
                        // "Stop".
                        scanButton_Click(sender, e);
                        Form1_Shown(sender, e);
                        // Re-runs the layout because Form1_Shown has just resized the form.
                        Form1_Paint(sender, null);
                    }
                    typedLetters = "";
                }

                lastLetterTime = System.DateTime.Now;
            }
        }
    }
}
