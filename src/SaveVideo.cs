using System;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace VideoReader {
	class SaveVideo {
		unsafe AVFormatContext* pFormatContext = null;
		unsafe AVStream* st = null;
		/// <summary>
		/// Copies the managed bytes to unmanaged memory for the packet and frees them right after
		/// writing; the pts is the frame number rescaled from codec to stream time base.
		/// </summary>
		private unsafe void Write_Frame(byte[] buff, long number) {
			AVPacket pkt;
			AVPacket* pPacket = &pkt;
			av_init_packet(pPacket);

			IntPtr ptr = Marshal.AllocHGlobal(buff.Length);
			Marshal.Copy(buff, 0, ptr, buff.Length);
			pPacket->data = (sbyte*)ptr;
			pPacket->size = buff.Length;

			// Set the PTS for the current frame.
			pPacket->pts = av_rescale_q(number, st->codec->time_base, st->time_base);

			// Write the frame.
			int ret = av_interleaved_write_frame(pFormatContext, pPacket);
			Marshal.FreeHGlobal(ptr);
			// Deallocate resources.
			av_free_packet(pPacket);
		}
	}
}
