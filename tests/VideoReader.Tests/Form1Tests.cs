/*
 * Tests Form1 end to end: a loopback listener on port 0 (the system picks a free port) sends the
 * sample's specification-1 packets, and the form must show a 320x240 picture within 20 seconds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VideoReader.Tests {
	public class Form1Tests {
		[Fact]
		public void Form1ShowsThePictureReceivedFromTheServer() {
			Sample.InTempDirectory();
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Thread server = new Thread(() => {
				using (TcpClient client = listener.AcceptTcpClient()) {
					BinaryWriter writer = new BinaryWriter(client.GetStream());
					foreach (byte[] packet in Sample.Packets()) {
						writer.Write(packet.Length);
						writer.Write(packet);
					}
					// The connection stays open so that the reader never hits the end of the
					// stream during the test.
					Thread.Sleep(Timeout.Infinite);
				}
			});
			server.IsBackground = true;
			server.Start();
			// Form1's constructor reads Program.Arg and the settings, so they must be set before
			// the form is created.
			Program.Arg = new string[] { "localhost", ((IPEndPoint)listener.LocalEndpoint).Port.ToString() };
			Properties.Settings.Default.Specification = 1;
			Properties.Settings.Default.SaveVideo = false;

			using (Form1 form = new Form1()) {
				UCPictureBox picture = (UCPictureBox)form.Controls.Find("ucPictureBox1", true)[0];
				form.Show();
				DateTime end = DateTime.Now.AddSeconds(20);
				while (picture.Image == null && DateTime.Now < end) {
					// The timer ticks on this thread, so messages must be pumped for the picture
					// to be set.
					Application.DoEvents();
					Thread.Sleep(10);
				}
				Assert.NotNull(picture.Image);
				Assert.Equal(new Size(320, 240), picture.Image.Size);
				form.Close();
			}
			listener.Stop();
		}
	}
}
