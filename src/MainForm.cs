/*
 * Shows frames from a doorbell camera that arrive over UDP, and reacts to the camera's control
 * messages. One socket is bound to the port in tbPort, and a background receive thread fills a
 * 320×240 byte buffer from datagrams. Each datagram carries a four-byte offset header followed by
 * its payload. When a chunk ends exactly at the buffer's end, the window's thread filters the
 * frame through bf, shows a clone of it and, while running is set, asks for the next frame. A
 * negative offset marks a control message: doorbell codes play a sound and save the current frame
 * under Visitors. A second background thread resends a request when no frame has come for ten
 * seconds, and settings are read at startup and written on close.
 */
using System;
using System.IO;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Drawing.Imaging;
using System.Threading;

namespace Monitor
{
	public class MainForm : System.Windows.Forms.Form
	{
		const int ImgWidth = 320;
		const int ImgHeight = 240;
		/// <summary>
		/// The receive buffer holds 320*240 = 76800 bytes, and a frame counts as complete when a
		/// chunk ends at byte 76800.
		/// </summary>
		const int ImgSize = ImgWidth * ImgHeight;
		/// <summary>
		/// This is a relative path, so it depends on the current directory, which SaveImage changes
		/// only while it saves.
		/// </summary>
		const string FileName = "Settings.txt";
		/// <summary>
		/// Once the list holds 500 entries, each new entry removes the oldest, so the count stays
		/// at 500.
		/// </summary>
		const int MaxLogs = 500;

		Socket skt;
		/// <summary>
		/// running and lasttime are read by the timer thread and written on the window's thread,
		/// which sets lasttime at Start and after each frame it shows.
		/// </summary>
		bool running = false;
		DateTime lasttime = DateTime.Now;
		Thread tdReceive;
		/// <summary>
		/// The filters draw into bf.Bitmap, which is cloned for display and saved as JPEG by
		/// SaveImage.
		/// </summary>
		BitmapFilter bf;

		private System.Windows.Forms.TextBox tbIp;
		private System.Windows.Forms.TextBox tbPort;
		private System.Windows.Forms.Button btListen;
		private System.Windows.Forms.TextBox tbSend;
		private System.Windows.Forms.Button btSend;
		private System.Windows.Forms.PictureBox pbScreen;
		private System.Windows.Forms.ListBox lbLog;
		private System.Windows.Forms.ComboBox cbFilter;
		private System.Windows.Forms.Button btCapture;
		private System.Windows.Forms.Splitter splitter2;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.StatusBar statusBar;
		private System.Windows.Forms.Button btStart;
		private System.Windows.Forms.Button btPhotos;
		private System.Windows.Forms.Button btVisitors;
		private System.Windows.Forms.LinkLabel llTodaysVisitors;
		private System.Windows.Forms.Panel pnTop;
		private System.Windows.Forms.Panel pnBottom;
		private System.Windows.Forms.Panel pnRight;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox cbSize;
		private System.Windows.Forms.CheckBox cbAdvanced;
		private System.Windows.Forms.Splitter spBottom;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.PictureBox pictureBox1;

		private void LoadSettings()
		{
			if (File.Exists(FileName))
			{
				try
				{
					// These lines must be read in the same order that SaveSettings writes them.
					// The send text comes last because it can span several lines. If any line
					// fails to parse, the values read before it are kept and the rest stay at
					// their defaults.
					// The file is closed either way, so that SaveSettings can write it on close.
					using (StreamReader reader = File.OpenText(FileName))
					{
						tbIp.Text = reader.ReadLine();
						tbPort.Text = reader.ReadLine();
						Width = int.Parse(reader.ReadLine());
						Height = int.Parse(reader.ReadLine());
						pnBottom.Height = int.Parse(reader.ReadLine());
						lbLog.Width = int.Parse(reader.ReadLine());
						cbAdvanced.Checked = bool.Parse(reader.ReadLine());
						tbSend.Text = reader.ReadToEnd();
					}
				}
				catch (Exception e)
				{
					MessageBox.Show(e.Message);
				}
			}
		}


		private void SaveSettings()
		{
			StreamWriter writer = File.CreateText(FileName);
			writer.WriteLine(tbIp.Text);
			writer.WriteLine(tbPort.Text);
			writer.WriteLine(Width);
			writer.WriteLine(Height);
			writer.WriteLine(pnBottom.Height);
			writer.WriteLine(lbLog.Width);
			writer.WriteLine(cbAdvanced.Checked);
			// Write, not WriteLine, adds no trailing newline, so ReadToEnd in LoadSettings gets
			// the send text back unchanged.
			writer.Write(tbSend.Text);
			writer.Close();
		}


		private void AddLog(string text)
		{
			// The receive and timer threads log too, so the list box is changed on the window's thread.
			if (InvokeRequired)
			{
				BeginInvoke(new Action<string>(AddLog), text);
				return;
			}
			if (lbLog.Items.Count == MaxLogs) // Prevent infinite growth
				lbLog.Items.RemoveAt(0);
			lbLog.Items.Add(text);
			// Selecting the last item scrolls it into view, and Update repaints the list at once.
			lbLog.SetSelected(lbLog.Items.Count - 1, true);
			lbLog.Update();
		}


		private void SaveImage(string dir)
		{
			// bf.Bitmap is filled and the current directory changed on the window's thread only, so a
			// visitor photo from the receive thread is saved there too.
			if (InvokeRequired)
			{
				Invoke(new Action<string>(SaveImage), dir);
				return;
			}
			// For example, "Photos" becomes Photos\ followed by the day in yyyy-MM-dd form, so
			// each day gets its own folder.
			dir = dir + "\\" + DateTime.Now.ToString("yyyy-MM-dd");

			// Remember current dir
			string current = Directory.GetCurrentDirectory();

			Directory.CreateDirectory(dir);
			// This changes the current directory for the whole process, so it is restored after
			// saving, also when saving fails.
			Directory.SetCurrentDirectory(dir);
			try
			{
				string filename = DateTime.Now.ToString("HH-mm-ss");
				// Names have one-second resolution. A second save in the same second becomes
				// HH-mm-ss[0].jpg, and a third becomes HH-mm-ss[1].jpg.
				if (File.Exists(filename + ".jpg"))
				{
					int i;
					for (i = 0;
						File.Exists(filename + "[" + i + "].jpg");
						i++);
					filename = filename + "[" + i + "]";
				}
				bf.Bitmap.Save(filename + ".jpg", ImageFormat.Jpeg);
			}
			finally
			{
				Directory.SetCurrentDirectory(current);
			}

			// Update visitor count
			UpdateTodaysVisitorNumber();
		}


		/// <summary>
		/// Builds the layout. tbIp starts with the hostName.Text app setting, and pnTop, pnBottom
		/// and spBottom start hidden until cbAdvanced shows them. cbSize's SelectedIndexChanged is
		/// also routed to cbSize_Validated.
		/// </summary>
		private void InitializeComponent()
		{
			System.Configuration.AppSettingsReader configurationAppSettings = new System.Configuration.AppSettingsReader();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.tbIp = new System.Windows.Forms.TextBox();
			this.tbPort = new System.Windows.Forms.TextBox();
			this.btListen = new System.Windows.Forms.Button();
			this.pnTop = new System.Windows.Forms.Panel();
			this.label3 = new System.Windows.Forms.Label();
			this.btSend = new System.Windows.Forms.Button();
			this.pnBottom = new System.Windows.Forms.Panel();
			this.tbSend = new System.Windows.Forms.TextBox();
			this.splitter2 = new System.Windows.Forms.Splitter();
			this.lbLog = new System.Windows.Forms.ListBox();
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.spBottom = new System.Windows.Forms.Splitter();
			this.pbScreen = new System.Windows.Forms.PictureBox();
			this.pnRight = new System.Windows.Forms.Panel();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.cbAdvanced = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.cbSize = new System.Windows.Forms.ComboBox();
			this.llTodaysVisitors = new System.Windows.Forms.LinkLabel();
			this.label1 = new System.Windows.Forms.Label();
			this.cbFilter = new System.Windows.Forms.ComboBox();
			this.btCapture = new System.Windows.Forms.Button();
			this.btStart = new System.Windows.Forms.Button();
			this.btPhotos = new System.Windows.Forms.Button();
			this.btVisitors = new System.Windows.Forms.Button();
			this.pnTop.SuspendLayout();
			this.pnBottom.SuspendLayout();
			this.pnRight.SuspendLayout();
			this.SuspendLayout();
			// 
			// tbIp
			// 
			this.tbIp.Location = new System.Drawing.Point(62, 4);
			this.tbIp.Name = "tbIp";
			this.tbIp.Size = new System.Drawing.Size(192, 22);
			this.tbIp.TabIndex = 1;
			this.tbIp.Text = ((string)(configurationAppSettings.GetValue("hostName.Text", typeof(System.String))));
			// 
			// tbPort
			// 
			this.tbPort.Location = new System.Drawing.Point(254, 4);
			this.tbPort.Name = "tbPort";
			this.tbPort.Size = new System.Drawing.Size(48, 22);
			this.tbPort.TabIndex = 2;
			this.tbPort.Text = "20000";
			// 
			// btListen
			// 
			this.btListen.Location = new System.Drawing.Point(302, 4);
			this.btListen.Name = "btListen";
			this.btListen.Size = new System.Drawing.Size(72, 23);
			this.btListen.TabIndex = 9;
			this.btListen.Text = "&Listen";
			this.btListen.Click += new System.EventHandler(this.btListen_Click);
			// 
			// pnTop
			// 
			this.pnTop.Controls.Add(this.label3);
			this.pnTop.Controls.Add(this.btListen);
			this.pnTop.Controls.Add(this.tbPort);
			this.pnTop.Controls.Add(this.tbIp);
			this.pnTop.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnTop.Location = new System.Drawing.Point(0, 0);
			this.pnTop.Name = "pnTop";
			this.pnTop.Size = new System.Drawing.Size(524, 32);
			this.pnTop.TabIndex = 0;
			this.pnTop.Visible = false;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(3, 4);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(50, 22);
			this.label3.TabIndex = 0;
			this.label3.Text = "Serve&r:";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// btSend
			// 
			this.btSend.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right));
			this.btSend.Location = new System.Drawing.Point(456, 48);
			this.btSend.Name = "btSend";
			this.btSend.Size = new System.Drawing.Size(48, 23);
			this.btSend.TabIndex = 9;
			this.btSend.Text = "Sen&d";
			this.btSend.Click += new System.EventHandler(this.btSend_Click);
			// 
			// pnBottom
			// 
			this.pnBottom.Controls.Add(this.btSend);
			this.pnBottom.Controls.Add(this.tbSend);
			this.pnBottom.Controls.Add(this.splitter2);
			this.pnBottom.Controls.Add(this.lbLog);
			this.pnBottom.Controls.Add(this.statusBar);
			this.pnBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.pnBottom.Location = new System.Drawing.Point(0, 290);
			this.pnBottom.Name = "pnBottom";
			this.pnBottom.Size = new System.Drawing.Size(524, 96);
			this.pnBottom.TabIndex = 14;
			this.pnBottom.Visible = false;
			// 
			// tbSend
			// 
			this.tbSend.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tbSend.Location = new System.Drawing.Point(235, 0);
			this.tbSend.Multiline = true;
			this.tbSend.Name = "tbSend";
			this.tbSend.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbSend.Size = new System.Drawing.Size(289, 74);
			this.tbSend.TabIndex = 6;
			this.tbSend.Text = "00 00 12 00 F9 01 78 77 02 88 A0 00 78 00 78 00 ";
			// 
			// splitter2
			// 
			this.splitter2.Location = new System.Drawing.Point(232, 0);
			this.splitter2.Name = "splitter2";
			this.splitter2.Size = new System.Drawing.Size(3, 74);
			this.splitter2.TabIndex = 21;
			this.splitter2.TabStop = false;
			// 
			// lbLog
			// 
			this.lbLog.Dock = System.Windows.Forms.DockStyle.Left;
			this.lbLog.HorizontalScrollbar = true;
			this.lbLog.IntegralHeight = false;
			this.lbLog.ItemHeight = 16;
			this.lbLog.Location = new System.Drawing.Point(0, 0);
			this.lbLog.Name = "lbLog";
			this.lbLog.Size = new System.Drawing.Size(232, 74);
			this.lbLog.TabIndex = 20;
			// 
			// statusBar
			// 
			this.statusBar.Location = new System.Drawing.Point(0, 74);
			this.statusBar.Name = "statusBar";
			this.statusBar.Size = new System.Drawing.Size(524, 22);
			this.statusBar.TabIndex = 22;
			// 
			// spBottom
			// 
			this.spBottom.BackColor = System.Drawing.SystemColors.Control;
			this.spBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.spBottom.Location = new System.Drawing.Point(0, 286);
			this.spBottom.Name = "spBottom";
			this.spBottom.Size = new System.Drawing.Size(524, 4);
			this.spBottom.TabIndex = 12;
			this.spBottom.TabStop = false;
			this.spBottom.Visible = false;
			// 
			// pbScreen
			// 
			this.pbScreen.BackColor = System.Drawing.SystemColors.AppWorkspace;
			this.pbScreen.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.pbScreen.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pbScreen.Location = new System.Drawing.Point(0, 32);
			this.pbScreen.Name = "pbScreen";
			this.pbScreen.Size = new System.Drawing.Size(344, 254);
			this.pbScreen.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pbScreen.TabIndex = 17;
			this.pbScreen.TabStop = false;
			this.pbScreen.DoubleClick += new System.EventHandler(this.pbScreen_DoubleClick);
			this.pbScreen.Resize += new System.EventHandler(this.pbScreen_Resize);
			// 
			// pnRight
			// 
			this.pnRight.Controls.Add(this.pictureBox1);
			this.pnRight.Controls.Add(this.cbAdvanced);
			this.pnRight.Controls.Add(this.label2);
			this.pnRight.Controls.Add(this.cbSize);
			this.pnRight.Controls.Add(this.llTodaysVisitors);
			this.pnRight.Controls.Add(this.label1);
			this.pnRight.Controls.Add(this.cbFilter);
			this.pnRight.Controls.Add(this.btCapture);
			this.pnRight.Controls.Add(this.btStart);
			this.pnRight.Controls.Add(this.btPhotos);
			this.pnRight.Controls.Add(this.btVisitors);
			this.pnRight.Dock = System.Windows.Forms.DockStyle.Right;
			this.pnRight.Location = new System.Drawing.Point(344, 32);
			this.pnRight.Name = "pnRight";
			this.pnRight.Size = new System.Drawing.Size(180, 254);
			this.pnRight.TabIndex = 18;
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(10, 72);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(24, 24);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pictureBox1.TabIndex = 27;
			this.pictureBox1.TabStop = false;
			// 
			// cbAdvanced
			// 
			this.cbAdvanced.Location = new System.Drawing.Point(13, 173);
			this.cbAdvanced.Name = "cbAdvanced";
			this.cbAdvanced.Size = new System.Drawing.Size(151, 24);
			this.cbAdvanced.TabIndex = 25;
			this.cbAdvanced.Text = "&Advanced Controls";
			this.cbAdvanced.CheckedChanged += new System.EventHandler(this.cbAdvanced_CheckedChanged);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 141);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(40, 24);
			this.label2.TabIndex = 24;
			this.label2.Text = "Size:";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// cbSize
			// 
			this.cbSize.Items.AddRange(new object[] {
															"50%",
															"100%",
															"200%",
															"300%"});
			this.cbSize.Location = new System.Drawing.Point(48, 141);
			this.cbSize.Name = "cbSize";
			this.cbSize.Size = new System.Drawing.Size(120, 24);
			this.cbSize.TabIndex = 23;
			this.cbSize.Validated += new System.EventHandler(this.cbSize_Validated);
			this.cbSize.Validating += new System.ComponentModel.CancelEventHandler(this.cbSize_Validating);
			this.cbSize.SelectedIndexChanged += new System.EventHandler(this.cbSize_Validated);
			// 
			// llTodaysVisitors
			// 
			this.llTodaysVisitors.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.llTodaysVisitors.Location = new System.Drawing.Point(36, 72);
			this.llTodaysVisitors.Name = "llTodaysVisitors";
			this.llTodaysVisitors.Size = new System.Drawing.Size(128, 24);
			this.llTodaysVisitors.TabIndex = 22;
			this.llTodaysVisitors.TabStop = true;
			this.llTodaysVisitors.Text = "&Today\'s Visitors";
			this.llTodaysVisitors.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.llTodaysVisitors.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llTodaysVisitors_LinkClicked);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 109);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(40, 24);
			this.label1.TabIndex = 21;
			this.label1.Text = "Filter:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// cbFilter
			// 
			this.cbFilter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbFilter.Items.AddRange(new object[] {
														  "No Processing",
														  "Group 9 pixels",
														  "1/2 Pixel Shift"});
			this.cbFilter.Location = new System.Drawing.Point(48, 109);
			this.cbFilter.Name = "cbFilter";
			this.cbFilter.Size = new System.Drawing.Size(120, 24);
			this.cbFilter.TabIndex = 20;
			// 
			// btCapture
			// 
			this.btCapture.Enabled = false;
			this.btCapture.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btCapture.Image = ((System.Drawing.Image)(resources.GetObject("btCapture.Image")));
			this.btCapture.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
			this.btCapture.Location = new System.Drawing.Point(102, 6);
			this.btCapture.Name = "btCapture";
			this.btCapture.Size = new System.Drawing.Size(64, 60);
			this.btCapture.TabIndex = 18;
			this.btCapture.Text = "&Capture";
			this.btCapture.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
			this.btCapture.Click += new System.EventHandler(this.btCapture_Click);
			// 
			// btStart
			// 
			this.btStart.Location = new System.Drawing.Point(10, 10);
			this.btStart.Name = "btStart";
			this.btStart.TabIndex = 18;
			this.btStart.Text = "&Start";
			this.btStart.Click += new System.EventHandler(this.btStart_Click);
			// 
			// btPhotos
			// 
			this.btPhotos.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(255)), ((System.Byte)(192)));
			this.btPhotos.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.btPhotos.ForeColor = System.Drawing.Color.Blue;
			this.btPhotos.Location = new System.Drawing.Point(94, 202);
			this.btPhotos.Name = "btPhotos";
			this.btPhotos.TabIndex = 18;
			this.btPhotos.Text = "&Photos";
			this.btPhotos.Click += new System.EventHandler(this.btPhotos_Click);
			// 
			// btVisitors
			// 
			this.btVisitors.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(255)), ((System.Byte)(192)));
			this.btVisitors.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.btVisitors.ForeColor = System.Drawing.Color.Blue;
			this.btVisitors.Location = new System.Drawing.Point(9, 202);
			this.btVisitors.Name = "btVisitors";
			this.btVisitors.TabIndex = 18;
			this.btVisitors.Text = "&Visitors";
			this.btVisitors.Click += new System.EventHandler(this.btVisitors_Click);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(230)), ((System.Byte)(230)), ((System.Byte)(230)));
			this.ClientSize = new System.Drawing.Size(524, 386);
			this.Controls.Add(this.pbScreen);
			this.Controls.Add(this.pnRight);
			this.Controls.Add(this.pnTop);
			this.Controls.Add(this.spBottom);
			this.Controls.Add(this.pnBottom);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MainForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "Doorbell Monitor";
			this.pnTop.ResumeLayout(false);
			this.pnBottom.ResumeLayout(false);
			this.pnRight.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		protected override void OnClosing(CancelEventArgs e)
		{
			// The receiver is stopped before the settings are written.
			if (tdReceive != null)
				tdReceive.Abort();
			SaveSettings();
		}

		protected override void Dispose( bool disposing )
		{
			if (disposing && components != null) 
			{
				components.Dispose();
			}
			base.Dispose (disposing);
		}

		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}

		public MainForm()
		{
			InitializeComponent ();

			bf = new BitmapFilter(new Bitmap(ImgWidth, ImgHeight));
			// Index 2 selects the half-pixel-shift filter by default.
			cbFilter.SelectedIndex = 2;
			// The form is not yet visible here, so setting cbAdvanced only shows the panels
			// without moving the window. The saved Height already includes the panels.
			LoadSettings();
			UpdateTodaysVisitorNumber();

			// Binds the socket to the port just loaded, so that text must parse as an integer.
			btListen_Click(null, null);

			Thread thread = new Thread(new ThreadStart(TimerProc));
			// As a background thread, it does not keep the process alive after the form closes.
			thread.IsBackground = true;
			thread.Start();
		}

		void UpdateTodaysVisitorNumber()
		{
			if (InvokeRequired)
			{
				BeginInvoke(new MethodInvoker(UpdateTodaysVisitorNumber));
				return;
			}
			// The count is 0 until the first visitor photo creates today's folder.
			llTodaysVisitors.Text =
				"Today's Visitors ("+
				(Directory.Exists(TodaysVisitorFolder)?
				Directory.GetFiles(TodaysVisitorFolder, "*.jpg").Length
				: 0)
				+")";
		}

		void TimerProc()
		{ 
			while (true)
			{
				if (running)
				{
					// lasttime changes only when a frame is shown or Start is pressed, so once ten
					// seconds have passed, a request goes out about every second until a frame
					// arrives.
					if ((DateTime.Now - lasttime).TotalSeconds > 10)
					{
						AddLog("Request again");
						SendRequest();
					}
				}
				Thread.Sleep(1000);
			}
		}

		private void btListen_Click(object sender, System.EventArgs e)
		{
			// The old receiver is stopped before its socket is closed, so that it ends quietly.
			if (tdReceive != null)
				tdReceive.Abort();
			if (skt != null)
			{
				skt.Close();
			}

			// The new socket binds the same port that commands are sent to.
			skt = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			// ReuseAddress lets the bind succeed on a port that another socket still holds, and
			// the 32 KB receive buffer queues datagrams while a frame is being drawn.
			skt.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
			skt.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 32768);
			skt.Bind(new IPEndPoint(IPAddress.Any, int.Parse(tbPort.Text)));

			tdReceive = new Thread(new ThreadStart(ReceiveProc));
			tdReceive.IsBackground = true;
			tdReceive.Start();
		}


		private void ReceiveProc()
		{
			EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
			// At 65536 bytes, this holds any UDP datagram whole.
			byte[] temp = new byte[65536];
			byte[] image = new byte[ImgSize];

			try
			{
				while (true)
				{
					int recv = skt.ReceiveFrom(temp, ref ep);
					int off = Util.Bytes2Int(temp);
					// The payload is the datagram minus its four-byte header. For example, recv
					// 804 at offset 76000 copies 800 bytes and ends exactly at 76800, which
					// completes the frame.
					int size = recv - 4;
					if (off >= 0)
					{
						// This skips datagrams shorter than the header and chunks that would run
						// past the buffer. Writing the test as a subtraction avoids the overflow
						// that off + size could cause.
						if (size < 0 || off > image.Length - size)
							continue;
						Array.Copy(temp, 4, image, off, size);

						// Only the final chunk is detected. If earlier chunks are lost, their
						// places keep the bytes of an older frame.
						if (off + size == image.Length)
						{
							// The frame is filtered and shown on the window's thread, where Capture saves
							// bf.Bitmap too; this thread waits, so image is not refilled meanwhile.
							Invoke(new MethodInvoker(delegate
							{
								switch (cbFilter.SelectedIndex)
								{
									case 0:
										bf.StreamToImage(image);
										break;
									case 1:
										bf.VikFilter(image);
										break;
									case 2:
										bf.HalfShiftFilter(image);
										break;
								}
								Image old = pbScreen.Image;
								// The picture box gets its own copy because bf.Bitmap is redrawn
								// for the next frame. The previous copy is disposed only after it
								// has been replaced.
								pbScreen.Image = (Image)bf.Bitmap.Clone();
								if (old != null)
									old.Dispose();
								if (running)
								{
									// Each shown frame requests exactly one more. For example, 200
									// ms since lasttime gives "FPS: 5".
									SendRequest();
									statusBar.Text = "FPS: " + (1000.0 / (DateTime.Now - lasttime).TotalMilliseconds);
									lasttime = DateTime.Now;
								}
							}));
						}
					}
					else // Control message
					{
						// The message type is the first byte after the header. Codes 10 to 12 map
						// to Doorbell1.wav through Doorbell3.wav and Visitor(1) through
						// Visitor(3), and 255 is ignored without a log entry.
						switch (temp[4])
						{
							case 10:
							case 11:
							case 12:
								Util.Play("Doorbell" + (temp[4] - 9) + ".wav");
								// This saves the last frame drawn into bf.Bitmap, not a newly
								// requested one.
								SaveImage("Visitors");
								AddLog("Visitor(" + (temp[4] - 9) + "): " + DateTime.Now);
								break;
							case 255:
								break;
							default:
								AddLog("Header: " + temp[4]);
								break;
						}
					}
				}
			}
			catch (ThreadAbortException) { }
			catch (IOException) { }
			catch (Exception e)
			{
				MessageBox.Show(e.GetType()+":"+e.Message);
			}
		}

		private void btSend_Click(object sender, System.EventArgs e)
		{
			byte[] data = Util.Text2Bytes(tbSend);
			// Sends from the bound socket to the same port number on the host in tbIp.
			skt.SendTo(data, new IPEndPoint(IPAddress.Parse(tbIp.Text), int.Parse(tbPort.Text)));
			AddLog("Sent " + data.Length + " bytes");
		}

		private void btCapture_Click(object sender, System.EventArgs e)
		{
			SaveImage("Photos");
		}

		private void SendPacket(byte val)
		{
			// The one-byte command is 0 from SendRequest and 1 from SendStop, and any send or
			// parse error is shown in a message box.
			byte[] data = new byte[1];
			try
			{
				data[0] = val;
				skt.SendTo(data, new IPEndPoint(IPAddress.Parse(tbIp.Text), int.Parse(tbPort.Text)));
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}


		private void SendRequest()
		{
			SendPacket(0);
		}


		private void SendStop()
		{
			SendPacket(1);
		}


		private void btStart_Click(object sender, System.EventArgs e)
		{
			// The button's caption holds the started or stopped state.
			if (btStart.Text == "&Start")
			{
				running = true;

				btStart.Text = "&Stop";

				SendRequest();
				SendRequest(); // Make sure it is sent, since UDP is unreliable

				AddLog("Started at " + DateTime.Now);
				btCapture.Enabled = true;
				// Resetting lasttime gives the first frame ten seconds before the timer
				// re-requests.
				lasttime = DateTime.Now;
			}
			else
			{
				// Once running is cleared, frames still arriving are shown but request nothing
				// further.
				running = false;

				btStart.Text = "&Start";
				SendStop();

				AddLog("Stoped at " + DateTime.Now);
			}
		}

		private void btPhotos_Click(object sender, System.EventArgs e)
		{
			System.Diagnostics.Process.Start("Photos");
		}

		private void btVisitors_Click(object sender, System.EventArgs e)
		{
			System.Diagnostics.Process.Start("Visitors");
		}

		private string TodaysVisitorFolder
		{ 
			get
			{
				return @"Visitors\"+DateTime.Now.ToString("yyyy-MM-dd");
			}
		}

		private void llTodaysVisitors_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			System.Diagnostics.Process.Start(TodaysVisitorFolder);
		}

		private void pbScreen_Resize(object sender, System.EventArgs e)
		{
			// Integer percent of the native width. For example, a width of 640 shows "200%", and
			// 500 shows "156%".
			this.cbSize.Text = "" + pbScreen.Width * 100 / ImgWidth + "%";
		}

		private void cbSize_Validated(object sender, System.EventArgs e)
		{
			ComboBox cb = (ComboBox)sender;
			// For example, at 200% the picture should be 640×480. A picture box 344 wide then
			// widens the form by 296, so the other controls keep their sizes.
			int percent = int.Parse(cb.Text.Replace("%",""));
			int newwidth = ImgWidth*percent/100;
			int newheight = ImgHeight*percent/100;
			this.SuspendLayout();
			Width += newwidth-pbScreen.Width;
			Height += newheight-pbScreen.Height;
			this.ResumeLayout();
		}

		private void cbSize_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				int.Parse(cbSize.Text.Replace("%",""));
			}
			catch (Exception)
			{
				// Cancelling keeps focus in the box until it holds a number.
				e.Cancel = true;
				MessageBox.Show("Invalid size specified!");
			}
		}

		private void cbAdvanced_CheckedChanged(object sender, System.EventArgs e)
		{
			CheckBox cb = (CheckBox)sender;
			this.SuspendLayout();
			if (cb.Checked)
			{
				if (Visible)
				{
					// The form moves up by pnTop's height and grows by both panel heights, so the
					// picture box keeps its place on screen.
					Top -= pnTop.Height;
					Height += pnTop.Height + pnBottom.Height;
				}
				pnTop.Visible = pnBottom.Visible = spBottom.Visible = true;
			}
			else
			{
				if (Visible)
				{
					Top += pnTop.Height;
					Height -= pnTop.Height + pnBottom.Height;
				}
				pnTop.Visible = pnBottom.Visible = spBottom.Visible = false;
			}
            this.ResumeLayout();
		}

		private void pbScreen_DoubleClick(object sender, System.EventArgs e)
		{
			// Double-clicking the picture toggles between maximized and normal.
			WindowState = WindowState==FormWindowState.Maximized? 
				FormWindowState.Normal :
				FormWindowState.Maximized;
		}
	}
}
