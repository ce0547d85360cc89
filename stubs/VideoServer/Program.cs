// Stand-in for the video server, for trying VideoReader and for its tests: it serves one H.264
// Annex B file on loopback, forever, at 30 frames a second, in the reader's two packet layouts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VideoServer {
	public static class Program {
		static void Main(string[] arg) {
			if (arg.Length < 3) {
				Console.WriteLine("VideoServer PORT FILE.h264 SPEC");
				return;
			}
			byte[] config = Split(File.ReadAllBytes(arg[1]), out List<byte[]> frames, out List<bool> keys);
			int spec = int.Parse(arg[2]);
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(arg[0]));
			listener.Start();
			Console.WriteLine("{0} frames, listening on {1}", frames.Count, listener.LocalEndpoint);
			while (true) {
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Send(client, spec, config, frames, keys)).Start();
			}
		}
		static void Send(TcpClient client, int spec, byte[] config, List<byte[]> frames, List<bool> keys) {
			try {
				using (client) {
					BinaryWriter writer = new BinaryWriter(client.GetStream());
					if (spec == 2) Write(writer, Spec2Config(config));
					long num = 0;
					while (true) {
						for (int i = 0; i < frames.Count;) {
							int count = spec == 2 ? 1 : GopLength(keys, i);
							if (spec == 2) Write(writer, Spec2Frame(frames[i], num, num - KeyDistance(keys, i)));
							else Write(writer, Spec1Packet(config, frames.GetRange(i, count), num));
							i += count;
							num += count;
							Thread.Sleep(1000 * count / 30);
						}
					}
				}
			} catch (IOException ex) {
				Console.WriteLine(ex.Message);
			}
		}
		static void Write(BinaryWriter writer, byte[] packet) {
			writer.Write(packet.Length);
			writer.Write(packet);
			writer.Flush();
		}
		/// <summary>
		/// Splits an Annex B stream into the configuration (SPS and PPS with their start codes)
		/// and frames (one slice each, with its start code); keys marks IDR slices.
		/// </summary>
		public static byte[] Split(byte[] file, out List<byte[]> frames, out List<bool> keys) {
			List<byte> config = new List<byte>();
			frames = new List<byte[]>();
			keys = new List<bool>();
			List<int> starts = new List<int>();
			for (int i = 0; i + 3 <= file.Length; i++)
				if (file[i] == 0 && file[i + 1] == 0 && file[i + 2] == 1) {
					starts.Add(i > 0 && file[i - 1] == 0 ? i - 1 : i);
					i += 2;
				}
			for (int n = 0; n < starts.Count; n++) {
				int end = n + 1 < starts.Count ? starts[n + 1] : file.Length;
				byte[] nal = file.Skip(starts[n]).Take(end - starts[n]).ToArray();
				int type = nal[nal[2] == 1 ? 3 : 4] & 0x1F;
				if (type == 7 || type == 8) config.AddRange(nal);
				else if (type == 1 || type == 5) {
					frames.Add(nal);
					keys.Add(type == 5);
				}
			}
			return config.ToArray();
		}
		static int GopLength(List<bool> keys, int i) {
			int n = 1;
			while (i + n < keys.Count && !keys[i + n]) n++;
			return n;
		}
		static int KeyDistance(List<bool> keys, int i) {
			int n = 0;
			while (i - n > 0 && !keys[i - n]) n++;
			return n;
		}
		/// <summary>
		/// Specification 1: Int32 number of the first frame, Int32 configuration length, the
		/// configuration, then each frame as Int32 length and bytes.
		/// </summary>
		public static byte[] Spec1Packet(byte[] config, List<byte[]> frames, long num) {
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write((int)num);
			writer.Write(config.Length);
			writer.Write(config);
			foreach (byte[] frame in frames) {
				writer.Write(frame.Length);
				writer.Write(frame);
			}
			return stream.ToArray();
		}
		/// <summary>
		/// Specification 2, type 2: the configuration.
		/// </summary>
		public static byte[] Spec2Config(byte[] config) {
			return new byte[] { 2 }.Concat(config).ToArray();
		}
		/// <summary>
		/// Specification 2: type 1 and the big-endian number for a key frame, type 0, the number
		/// and the key frame's number for any other.
		/// </summary>
		public static byte[] Spec2Frame(byte[] frame, long num, long key) {
			IEnumerable<byte> head = BitConverter.GetBytes((int)num).Reverse();
			if (key == num) head = new byte[] { 1 }.Concat(head);
			else head = new byte[] { 0 }.Concat(head).Concat(BitConverter.GetBytes((int)key).Reverse());
			return head.Concat(frame).ToArray();
		}
	}
}
