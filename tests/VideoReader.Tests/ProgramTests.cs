/*
 * Tests logging files named from Program.log_file, adding a library search path only once, and
 * opening a libfaad AAC decoder.
 */
using System;
using System.IO;
using FFmpeg.AutoGen;
using Xunit;

namespace VideoReader.Tests {
	public class ProgramTests {
		[Fact]
		public void LogsGoToFilesNamedFromLogFile() {
			Program.log_file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			try {
				Program.LogWrite("frame", "1;0");
				Program.ErrWrite(new Exception("no connection"));
				Program.ErrPrim("pref", "suff");
				// A .log line ends with the tag and text joined by colons.
				Assert.EndsWith(":frame:1;0", File.ReadAllText(Program.log_file + ".log").TrimEnd());
				string err = File.ReadAllText(Program.log_file + ".err");
				Assert.Contains("no connection", err);
				Assert.Contains("+++ pref:suff", err);
			} finally {
				// An empty log_file resets the path for the other tests.
				Program.log_file = "";
			}
		}

		[Fact]
		public void RegisterLibrariesSearchPathAppendsANewPathOnceAndHandsItToFFmpeg() {
			string old = Environment.GetEnvironmentVariable(InteropHelper.LD_LIBRARY_PATH);
			try {
				InteropHelper.RegisterLibrariesSearchPath("/tmp/extra");
				// The repeated call must leave the variable unchanged.
				InteropHelper.RegisterLibrariesSearchPath("/tmp/extra");
				Assert.Equal(old + Path.PathSeparator + "/tmp/extra", Environment.GetEnvironmentVariable(InteropHelper.LD_LIBRARY_PATH));
				Assert.Equal("/tmp/extra", ffmpeg.RootPath);
			} finally {
				Environment.SetEnvironmentVariable(InteropHelper.LD_LIBRARY_PATH, old);
				// FFmpeg's root path is handed back to the earlier folder.
				InteropHelper.RegisterLibrariesSearchPath(old);
			}
		}

		[Fact]
		public unsafe void LibfaadOpensAnAacLcStereoDecoder() {
			IntPtr decoder = libfaad.NeAACDecOpen();
			ulong samplerate = 0;
			char channels = '\0';
			// NeAACDecInit2 returns 0 on success and fills the sample rate and channel count from
			// the two-byte configuration.
			Assert.Equal(0, libfaad.NeAACDecInit2(decoder, new byte[] { 0x12, 0x10 }, 2, &samplerate, &channels));
			Assert.Equal(44100UL, samplerate);
			Assert.Equal(2, channels);
			libfaad.NeAACDecClose(decoder);
		}
	}
}
