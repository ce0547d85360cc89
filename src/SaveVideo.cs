/*
 * Muxes raw H.264 packets into an MPEG-TS file with FFmpeg. The constructor must run first and
 * writes the header. Write then sends each queued packet with a rising timestamp, and Close writes
 * the trailer and frees the context. Decoder.Save makes these calls in that order and closes the
 * file even when writing fails.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace VideoReader {
	class SaveVideo {
		unsafe AVFormatContext* pFormatContext = null;
		unsafe AVStream* st = null;
		/// <summary>
		/// One tick per frame: with FrameRate 30, frame n is stamped at n/30 s.
		/// </summary>
		AVRational time_base = new AVRational { num = 1, den = Program.FrameRate };
		/// <summary>
		/// Opens the MPEG-TS file with one H.264 stream whose extradata is the configuration and
		/// writes its header.
		/// </summary>
		public unsafe SaveVideo(string file, byte[] config) {
			AVFormatContext* context = null;
			avformat_alloc_output_context2(&context, null, "mpegts", file);
			pFormatContext = context;
			st = avformat_new_stream(pFormatContext, null);
			st->time_base = time_base;
			st->codecpar->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
			st->codecpar->codec_id = AVCodecID.AV_CODEC_ID_H264;
			// The zeroed padding after the bytes is the extra space FFmpeg expects at the end of
			// extradata.
			st->codecpar->extradata = (byte*)av_mallocz((ulong)(config.Length + AV_INPUT_BUFFER_PADDING_SIZE));
			st->codecpar->extradata_size = config.Length;
			Marshal.Copy(config, 0, (IntPtr)st->codecpar->extradata, config.Length);
			// If the file cannot be opened, the context is freed and the exception reaches Save's
			// log.
			if (avio_open(&pFormatContext->pb, file, AVIO_FLAG_WRITE) < 0) {
				avformat_free_context(pFormatContext);
				throw new ApplicationException("open: " + file);
			}
			avformat_write_header(pFormatContext, null);
		}
		/// <summary>
		/// Writes the queued frames numbered from 0.
		/// </summary>
		public void Write(Queue<byte[]> frames) {
			long number = 0;
			while (frames.Count > 0) Write_Frame(frames.Dequeue(), number++);
		}
		public unsafe void Close() {
			int ret = av_write_trailer(pFormatContext);
			avio_closep(&pFormatContext->pb);
			avformat_free_context(pFormatContext);
			if (ret < 0) throw new ApplicationException("write trailer: " + ret);
		}
		/// <summary>
		/// The packet bytes are copied into unmanaged memory for the write and freed right after
		/// it. Pts is rescaled because writing the header can replace the stream time base, which
		/// MPEG-TS sets to 1/90000: frame 30 at 1/30 becomes 90000.
		/// </summary>
		private unsafe void Write_Frame(byte[] buff, long number) {
			AVPacket pkt;
			AVPacket* pPacket = &pkt;
			av_init_packet(pPacket);

			IntPtr ptr = Marshal.AllocHGlobal(buff.Length);
			Marshal.Copy(buff, 0, ptr, buff.Length);
			pPacket->data = (byte*)ptr;
			pPacket->size = buff.Length;

			// Set the PTS for the current frame.
			pPacket->pts = av_rescale_q(number, time_base, st->time_base);

			// Write the frame.
			int ret = av_interleaved_write_frame(pFormatContext, pPacket);
			Marshal.FreeHGlobal(ptr);
			// Deallocate resources.
			av_packet_unref(pPacket);
			// The error is raised only after the memory is freed; the exception stops Write with
			// the remaining frames still queued.
			if (ret < 0) throw new ApplicationException(String.Format("write frame {0}: {1}", number, ret));
		}
	}
}
