/*
 * Starts the reader window after fixing the channel setting at 56, allowing one process per
 * channel through a named mutex, and pointing FFmpeg's library loader at a per-platform directory.
 * Unhandled UI-thread exceptions are appended to a dated fatal file in the working directory.
 * ErrWrite, ErrPrim and LogWrite append timestamped lines to files named from log_file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace VideoReader {
	static class Program {

		public static string[] Arg = null;
		/// <summary>
		/// Главная точка входа для приложения.
		/// </summary>
		[STAThread]
		static void Main(string[] arg) {
			Arg = arg;

			// The setting is overwritten and saved on every start, so the mutex name always ends
			// in 56.
			Properties.Settings.Default.Chenal = 56;
			Properties.Settings.Default.Save();

			bool createdNew;
			Mutex mutex = new Mutex(false, String.Format("Start_current_video_Reader_{0}", Properties.Settings.Default.Chenal), out createdNew);
			// Another process already owns the name, so this one exits before showing any window.
			if (!createdNew) {
				return;
			}

			var OSPlatform = Environment.OSVersion.Platform;
			switch (OSPlatform) {
				case PlatformID.Win32S:
				case PlatformID.Win32Windows:
				case PlatformID.Win32NT:
					//Path to LD_LIBRARY_PATH on windows is: FFmpeg\bin\x64 or FFmpeg\bin\x86
					String AssemblyDir = System.IO.Path.GetDirectoryName(
							Assembly.GetExecutingAssembly().Location);
					// For a 64-bit process this is the assembly directory followed by
					// /FFmpeg/bin/x64.
					String ffmpegBinaryPath = string.Format("{0}/FFmpeg/bin/{1}", 
                                                            AssemblyDir, 
                                                            (Environment.Is64BitProcess ? "x64" : "x86"));
					InteropHelper.RegisterLibrariesSearchPath(ffmpegBinaryPath);
					break;
				case PlatformID.Unix:
				case PlatformID.MacOSX:
					// The variable's current value is passed in, so RegisterLibrariesSearchPath
					// only sets RootPath and leaves the variable as it is.
					var PathEnvValue = Environment.GetEnvironmentVariable(InteropHelper.LD_LIBRARY_PATH);
					InteropHelper.RegisterLibrariesSearchPath(PathEnvValue);
					break;
			}

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.ThreadException += Application_ThreadException;

			Application.Run(new Form1());
			// Keeps the mutex reachable until the window closes, so the name is not released
			// early.
			GC.KeepAlive(mutex);

		}

		/// <summary>
		/// Denominator of SaveVideo's time base.
		/// </summary>
		public static int FrameRate = 30;

		/// <summary>
		/// Appends the exception with a time prefix to yyMMdd_fatal.err in the working directory,
		/// named from the current date.
		/// </summary>
		static void Application_ThreadException(
			object sender, ThreadExceptionEventArgs e) {
			Console.WriteLine(e.Exception.Message);
			Console.WriteLine(e.Exception.StackTrace);
			using (System.IO.StreamWriter sw =
				new System.IO.StreamWriter(String.Format(
					"{0}\\{1:yyMMdd}_fatal.err", Directory.GetCurrentDirectory(), DateTime.Now), true,
				System.Text.Encoding.Default)) {
				sw.Write(String.Format("{0:HH:mm:ss:fff} : ", DateTime.Now));
				sw.Write(e);
				sw.WriteLine();
				sw.Close();
			}
		}
		public static string log_file = "";
		/// <summary>
		/// Files are named from log_file; while it is empty they are just .err and .log in the
		/// working directory. Calls from several threads write one at a time.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void ErrWrite(Exception e) {
			string exceptionMsg = e.ToString();
			string file_err = String.Format("{0}.err", log_file);

			System.IO.File.AppendAllText(file_err, String.Format(
				"{0:HH:mm:ss.fffffff}:{1}\n", DateTime.Now, exceptionMsg));
			Console.WriteLine(exceptionMsg);
		}
		/// <summary>
		/// Упрощенная запись ошибок
		/// </summary>
		public static void ErrPrim(string pref, string suff) {
			string file_err = String.Format("{0}.err", log_file);
			StreamWriter sw = new StreamWriter(file_err, true);
			sw.WriteLine(String.Format("{0:HH:mm:ss.fffffff}: +++ {1}:{2}", DateTime.Now, pref, suff));
			sw.Close();
		}
		/// <summary>
		/// Вывод логов работы программы
		/// </summary>
		/// <param name="prim">Заголовок</param>
		/// <param name="str">Описание</param>
		public static void LogWrite(string prim, string str) {
			string file_log = String.Format("{0}.log", log_file);
			StreamWriter sw = new StreamWriter(file_log, true);
			sw.WriteLine(String.Format("{0:HH:mm:ss.fffffff}:{1}:{2}", DateTime.Now, prim, str));
			sw.Close();
		}
	}
}
