using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.CompilerServices;
using FFmpeg.AutoGen;

using static FFmpeg.AutoGen.ffmpeg;

namespace VideoReader {
	public class InteropHelper {
		public const string LD_LIBRARY_PATH = "LD_LIBRARY_PATH";

		[DllImport("kernel32", SetLastError = true)]
		private static extern bool SetDllDirectory(string lpPathName);

		/// <summary>
		/// On Windows this sets the DLL search directory; on Unix it appends the path to
		/// LD_LIBRARY_PATH, but only when the variable is already set and lacks the path. Either
		/// way FFmpeg's libraries are loaded from the path.
		/// </summary>
		public static void RegisterLibrariesSearchPath(string path) {
			RootPath = path;
			var OSPlatform = Environment.OSVersion.Platform;
			switch (OSPlatform) {
				case PlatformID.Win32S:
				case PlatformID.Win32Windows:
				case PlatformID.Win32NT:
					SetDllDirectory(path);
					break;
				case PlatformID.Unix:
				case PlatformID.MacOSX:
					var currentValue = Environment.GetEnvironmentVariable(LD_LIBRARY_PATH);
					if (string.IsNullOrWhiteSpace(currentValue) || currentValue.Contains(path))
						return;

					// A change to LD_LIBRARY_PATH made after startup may not be seen by the
					// dynamic loader of the running process.
					var newValue = currentValue + Path.PathSeparator + path;
					Environment.SetEnvironmentVariable(LD_LIBRARY_PATH, newValue);
					break;
			}

		}
	}
	/// <summary>
	/// P/Invoke declarations for libfaad2, using the Cdecl convention of the native exports.
	/// </summary>
	public class libfaad {
		const string libPath = "libfaad2.dll";

		//NeAACDecHandle AACAPI NeAACDecOpen(void);
		[DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr NeAACDecOpen();



		//NeAACDecConfigurationPtr AACAPI NeAACDecGetCurrentConfiguration(NeAACDecHandle hDecoder);
		[DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr NeAACDecGetCurrentConfiguration(IntPtr hpDecoder);

		//unsigned char AACAPI NeAACDecSetConfiguration(NeAACDecHandle hDecoder, NeAACDecConfigurationPtr config);
		[DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern char NeAACDecSetConfiguration(IntPtr hpDecoder, IntPtr config);

		//long AACAPI NeAACDecInit(NeAACDecHandle hDecoder, unsigned char *buffer, unsigned long buffer_size, unsigned long *samplerate, unsigned char *channels);
		[DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern unsafe int NeAACDecInit(IntPtr hpDecoder, byte[] buffer, int buffer_size, ulong* samplerate, char* channels);

		//char AACAPI NeAACDecInit2(NeAACDecHandle hDecoder, unsigned char *pBuffer,unsigned long SizeOfDecoderSpecificInfo,unsigned long *samplerate, unsigned char *channels);
		[DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern unsafe char NeAACDecInit2(IntPtr hpDecoder, byte[] buffer, int SizeOfDecoderSpecificInfo, ulong* samplerate, char* channels);


		//void* AACAPI NeAACDecDecode(NeAACDecHandle hDecoder, NeAACDecFrameInfo *hInfo, unsigned char *buffer, unsigned long buffer_size);
		[DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr NeAACDecDecode(IntPtr hpDecoder, out NeAACDecFrameInfo hInfo, byte[] buffer, int buffer_size);

		//void AACAPI NeAACDecClose(NeAACDecHandle hDecoder);
		[DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern void NeAACDecClose(IntPtr hpDecoder);

		//char AACAPI *NeAACDecGetErrorMessage(unsigned char errcode);
		[DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern unsafe char* NeAACDecGetErrorMessage(char errcode);

		[DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern char NeAACDecAudioSpecificConfig(IntPtr pBuffer, int buffer_size, IntPtr mp4ASC);
		/// <summary>
		/// Field order and sizes must match the native structure exactly, because it is read
		/// through a pointer.
		/// </summary>
		public struct NeAACDecConfiguration {
			public char defObjectType;
			public int defSampleRate;
			public char outputFormat;
			public char downMatrix;
			public char useOldADTSFormat;
		}

		public struct NeAACDecFrameInfo {
			public int bytesconsumed;
			public int samples;
			public char channels;
			public char error;
			public int samplerate;

			/* SBR: 0: off, 1: on; upsample, 2: on; downsample, 3: off; upsampled */
			public char sbr;

			/* MPEG-4 ObjectType */
			public char object_type;

			/* AAC header type; MP4 will be signalled as RAW also */
			public char header_type;

			/* multichannel configuration */
			public char num_front_channels;
			public char num_side_channels;
			public char num_back_channels;
			public char num_lfe_channels;

			/// <summary>
			/// Fixed 64-entry array so the marshaller copies the inline native block.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
			public char[] channel_position;

			/* PS: 0: off, 1: on */
			public char ps;
		}
	}
}
