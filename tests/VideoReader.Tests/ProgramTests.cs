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
				Assert.EndsWith(":frame:1;0", File.ReadAllText(Program.log_file + ".log").TrimEnd());
				string err = File.ReadAllText(Program.log_file + ".err");
				Assert.Contains("no connection", err);
				Assert.Contains("+++ pref:suff", err);
			} finally {
				Program.log_file = "";
			}
		}

		[Fact]
		public void RegisterLibrariesSearchPathAppendsANewPathOnceAndHandsItToFFmpeg() {
			string old = Environment.GetEnvironmentVariable(InteropHelper.LD_LIBRARY_PATH);
			try {
				InteropHelper.RegisterLibrariesSearchPath("/tmp/extra");
				InteropHelper.RegisterLibrariesSearchPath("/tmp/extra");
				Assert.Equal(old + Path.PathSeparator + "/tmp/extra", Environment.GetEnvironmentVariable(InteropHelper.LD_LIBRARY_PATH));
				Assert.Equal("/tmp/extra", ffmpeg.RootPath);
			} finally {
				Environment.SetEnvironmentVariable(InteropHelper.LD_LIBRARY_PATH, old);
				InteropHelper.RegisterLibrariesSearchPath(old);
			}
		}

	}
}
