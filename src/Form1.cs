/*
 * Form1 runs a background thread that connects to the host and port in Program.Arg, reads
 * length-prefixed packets and hands each to the shared Decoder, using the layout chosen by the
 * Specification setting. A UI timer then reads the decoder's frame range and count, moves the
 * track bar, shows the selected frame and writes the status line. The receive thread only adds to
 * the decoder, and the timer only reads from it. On closing, the timer is stopped before the
 * decoder is closed.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace VideoReader {
	/// <summary>
	/// Main window: receives the channel from the server given by the two arguments (host, port),
	/// shows the frame chosen on the TrackBar and saves what arrives while the box is checked.
	/// </summary>
	public class Form1 : Form {
		/// <summary>
		/// Handling time of each received packet, in milliseconds.
		/// </summary>
		public static ConcurrentQueue<double> t_Frame = new ConcurrentQueue<double>();
		Decoder decoder = new Decoder();
		/// <summary>
		/// Starts at -1 so that the first tick that finds frames always loads an image, even when
		/// the track bar is at 0.
		/// </summary>
		long numFram = -1;
		double tFrame = 0;
		/// <summary>
		/// Image coordinates under the mouse, updated on every move and shown in the status line.
		/// </summary>
		Point pointImage = new Point(0, 0);

		public Form1() {
			InitializeComponent();
			comboBoxRotate.SelectedIndex = 0;
			comboBoxFlip.SelectedIndex = 0;
			checkBoxSave.Checked = Properties.Settings.Default.SaveVideo;
			// Both host and port are needed; without them no connection is made, but the timer
			// still runs.
			if (Program.Arg != null && Program.Arg.Length > 1) {
				Thread receive = new Thread(Receive);
				// A background thread does not keep the process alive after the form closes.
				receive.IsBackground = true;
				receive.Start();
			}
			timer1.Start();
		}
		/// <summary>
		/// Each packet is an Int32 length, then that many bytes.
		/// </summary>
		private void Receive() {
			try {
				// Any failure (bad port text, refused connection, or the stream ending inside
				// ReadInt32) leaves the loop; it is logged and the thread ends.
				using (TcpClient client = new TcpClient(Program.Arg[0], int.Parse(Program.Arg[1]))) {
					BinaryReader reader = new BinaryReader(client.GetStream());
					while (true) {
						byte[] buf = reader.ReadBytes(reader.ReadInt32());
						// Specification 2 selects the type-byte layout; every other value uses the
						// specification-1 packet layout.
						if (Properties.Settings.Default.Specification == 2) decoder.AddNNFrame(buf);
						else decoder.AddFrameArray(buf);
					}
				}
			} catch (Exception ex) {
				Program.ErrWrite(ex);
			}
		}
		private void timer1_Tick(object sender, EventArgs e) {
			decoder.WriteLog();
			while (t_Frame.TryDequeue(out double t)) tFrame = t;
			// This must be read before SetRange, so a slider that sat at the newest frame keeps
			// following it: with range 0..89 and value 89, a range of 0..119 moves the value to
			// 119.
			bool end = trackBar1.Value == trackBar1.Maximum;
			trackBar1.SetRange((int)decoder.min, (int)decoder.max);
			if (end) trackBar1.Value = trackBar1.Maximum;
			// The image is decoded again only when the slider position differs from the frame on
			// show.
			if (decoder.count > 0 && trackBar1.Value != numFram) {
				numFram = trackBar1.Value;
				Bitmap img = decoder.GetImg(numFram);
				if (img != null) {
					Image old = ucPictureBox1.Image;
					ucPictureBox1.Image = img;
					ucPictureBox1.SizeImage = img.Size;
					ucPictureBox1.Refresh();
					// The old bitmap is disposed only after the new one is assigned and painted,
					// so the box never draws a disposed image.
					if (old != null) old.Dispose();
				}
			}
			labelStatus.Text = String.Format("FPS {0:0.0}  frames {1}  frame {2}  t {3:0.000} ms  point {4}, {5}",
				decoder.FPS, decoder.count, numFram, tFrame, pointImage.X, pointImage.Y);
		}
		private void checkBoxSave_CheckedChanged(object sender, EventArgs e) {
			decoder.save_video = checkBoxSave.Checked;
			Properties.Settings.Default.SaveVideo = checkBoxSave.Checked;
			Properties.Settings.Default.Save();
		}
		private void comboBoxRotate_SelectedIndexChanged(object sender, EventArgs e) {
			// Selected indices 0 to 3 become 0, 90, 180 and 270 degrees.
			ucPictureBox1.Rotate = comboBoxRotate.SelectedIndex * 90;
		}
		private void comboBoxFlip_SelectedIndexChanged(object sender, EventArgs e) {
			ucPictureBox1.Flip = comboBoxFlip.SelectedIndex;
		}
		private void ucPictureBox1_MouseMove(object sender, MouseEventArgs e) {
			pointImage = ucPictureBox1.rePoint(e.Location);
		}
		private void Form1_FormClosing(object sender, FormClosingEventArgs e) {
			// The timer stops first so that no tick reaches the decoder after Close.
			timer1.Stop();
			decoder.Close();
		}

		private IContainer components = null;
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// The timer interval is 1000 / Program.FrameRate ms, so a rate of 30 gives a 33 ms tick.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.ucPictureBox1 = new VideoReader.UCPictureBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.trackBar1 = new System.Windows.Forms.TrackBar();
			this.checkBoxSave = new System.Windows.Forms.CheckBox();
			this.comboBoxRotate = new System.Windows.Forms.ComboBox();
			this.comboBoxFlip = new System.Windows.Forms.ComboBox();
			this.labelStatus = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.panel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.trackBar1)).BeginInit();
			this.SuspendLayout();
			// 
			// ucPictureBox1
			// 
			this.ucPictureBox1.BackColor = System.Drawing.Color.Black;
			this.ucPictureBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.ucPictureBox1.Name = "ucPictureBox1";
			this.ucPictureBox1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.ucPictureBox1_MouseMove);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.trackBar1);
			this.panel1.Controls.Add(this.checkBoxSave);
			this.panel1.Controls.Add(this.comboBoxRotate);
			this.panel1.Controls.Add(this.comboBoxFlip);
			this.panel1.Controls.Add(this.labelStatus);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel1.Location = new System.Drawing.Point(0, 489);
			this.panel1.Size = new System.Drawing.Size(784, 72);
			this.panel1.Name = "panel1";
			// 
			// trackBar1
			// 
			this.trackBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.trackBar1.Location = new System.Drawing.Point(3, 3);
			this.trackBar1.Maximum = 0;
			this.trackBar1.Name = "trackBar1";
			this.trackBar1.Size = new System.Drawing.Size(778, 30);
			this.trackBar1.TickStyle = System.Windows.Forms.TickStyle.None;
			// 
			// checkBoxSave
			// 
			this.checkBoxSave.Location = new System.Drawing.Point(6, 42);
			this.checkBoxSave.Name = "checkBoxSave";
			this.checkBoxSave.Size = new System.Drawing.Size(100, 24);
			this.checkBoxSave.Text = "Save video";
			this.checkBoxSave.CheckedChanged += new System.EventHandler(this.checkBoxSave_CheckedChanged);
			// 
			// comboBoxRotate
			// 
			this.comboBoxRotate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxRotate.Items.AddRange(new object[] { "0", "90", "180", "270" });
			this.comboBoxRotate.Location = new System.Drawing.Point(112, 42);
			this.comboBoxRotate.Name = "comboBoxRotate";
			this.comboBoxRotate.Size = new System.Drawing.Size(60, 24);
			this.comboBoxRotate.SelectedIndexChanged += new System.EventHandler(this.comboBoxRotate_SelectedIndexChanged);
			// 
			// comboBoxFlip
			// 
			this.comboBoxFlip.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxFlip.Items.AddRange(new object[] { "none", "X", "Y", "X+Y" });
			this.comboBoxFlip.Location = new System.Drawing.Point(178, 42);
			this.comboBoxFlip.Name = "comboBoxFlip";
			this.comboBoxFlip.Size = new System.Drawing.Size(70, 24);
			this.comboBoxFlip.SelectedIndexChanged += new System.EventHandler(this.comboBoxFlip_SelectedIndexChanged);
			// 
			// labelStatus
			// 
			this.labelStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.labelStatus.Location = new System.Drawing.Point(256, 46);
			this.labelStatus.Name = "labelStatus";
			this.labelStatus.Size = new System.Drawing.Size(525, 20);
			// 
			// timer1
			// 
			this.timer1.Interval = 1000 / Program.FrameRate;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// Form1
			// 
			this.ClientSize = new System.Drawing.Size(784, 561);
			this.Controls.Add(this.ucPictureBox1);
			this.Controls.Add(this.panel1);
			this.Name = "Form1";
			this.Text = "VideoReader";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
			this.panel1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.trackBar1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		private UCPictureBox ucPictureBox1;
		private Panel panel1;
		private TrackBar trackBar1;
		private CheckBox checkBoxSave;
		private ComboBox comboBoxRotate;
		private ComboBox comboBoxFlip;
		private Label labelStatus;
		private System.Windows.Forms.Timer timer1;
	}
}
