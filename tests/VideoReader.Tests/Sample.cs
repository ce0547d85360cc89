using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VideoReader.Tests {
	/// <summary>
	/// stubs/sample.h264 (90 frames, key frames 0, 30 and 60) in the stand-in server's packets;
	/// FFmpeg's folder is handed on as Program does.
	/// </summary>
	static class Sample {
		public static readonly byte[] Config;
		public static readonly List<byte[]> Frames;
		static Sample() {
			InteropHelper.RegisterLibrariesSearchPath(Environment.GetEnvironmentVariable(InteropHelper.LD_LIBRARY_PATH));
			Config = VideoServer.Program.Split(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.h264")), out Frames, out List<bool> keys);
		}
		public static IEnumerable<byte[]> Packets() {
			for (int num = 0; num < Frames.Count; num += 30)
				yield return VideoServer.Program.Spec1Packet(Config, Frames.GetRange(num, 30), num);
		}
		public static void AddTo(Decoder decoder) {
			foreach (byte[] packet in Packets()) decoder.AddFrameArray(packet);
		}
		/// <summary>
		/// Logs and saved files go to a new working directory.
		/// </summary>
		public static string InTempDirectory() {
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			Directory.SetCurrentDirectory(dir);
			return dir;
		}
	}
}
