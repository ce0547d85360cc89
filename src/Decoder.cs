/*
 * Collects H.264 frames from two packet layouts, stores each one with its configuration prepended
 * under its frame number, and turns any held frame into a Bitmap through FFmpeg. AddFrameArray and
 * AddNNFrame parse incoming buffers and pass every frame to addFrame, which fills the frames
 * dictionary, updates the FPS figures, queues log lines and, for saving, fills save and save_buff.
 * A background SaveVideo thread, started by setting save_video, and Close write save to .ts files,
 * while savevideo writes save_buff to .vs files. GetImg keeps one decoder context across calls, so
 * the order of requested frames decides whether it decodes a single packet or replays from the key
 * frame.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;
using static VideoReader.Form1;

namespace VideoReader {
	unsafe partial class Decoder {
		/// <summary>
		/// Found on the first GetImg call after Init, together with the context, packet and frame
		/// declared further down.
		/// </summary>
		private AVCodec* codec = null;
		/// <summary>
		/// Smallest held frame number, or 0 when nothing is held. If Min throws, the dictionary is
		/// cut to 6000 entries by removing keys in enumeration order, and the first enumerated key
		/// is returned instead.
		/// </summary>
		public long min {
			get {
				if (frames.Count > 0) {
					try {
						return frames.Keys.Min();
					} catch (Exception ex) {
						Console.WriteLine(ex);
						while (frames.Count > 6000) {
							frames.TryRemove(frames.First().Key, out Fram rem);
						}
						return frames.First().Key;
					}
				}
				else return 0;
			}
			set { }
		}
		/// <summary>
		/// Largest held frame number, or 0 when empty; on an exception it trims like min and
		/// returns the last enumerated key.
		/// </summary>
		public long max {
			get {
				if (frames.Count > 0) {
					try {
						return frames.Keys.Max();
					} catch (Exception ex) {
						Console.WriteLine(ex);
						while (frames.Count > 6000) {
							frames.TryRemove(frames.First().Key, out Fram rem);
						}
						return frames.Last().Key;
					}
				}
				else return 0;
			}
			set { }
		}
		public long count {
			get {
				if (frames.Count > 0) return frames.Count;
				else return 0;
			}
			set { }
		}
		/// <summary>
		/// Key frame number of the last frame taken by AddNNFrame; -1 before any arrives and after
		/// Init.
		/// </summary>
		public long endkey = -1;

		/// <summary>
		/// Clears the stored frames and FPS state; dec = false makes the next GetImg allocate a new
		/// decoder context.
		/// </summary>
		public void Init() {

			frameForFPS = 0;
			fpsAver = new Queue<double>();

			frames = new ConcurrentDictionary<long, Fram>();
			endkey = -1;
			timeForFPS = DateTime.MinValue;
			FPS = 0;
			dec = false;
		}
		#region Рабочие методы
		#region SaveVideo
		private bool save_video_flag = false;
		/// <summary>
		/// Turning this on the first time creates the video directory and starts the SaveVideo
		/// thread. Later changes only switch whether addFrame records frames, and the thread keeps
		/// running until Close.
		/// </summary>
		public bool save_video {
			get {
				return save_video_flag;
			}
			set {
				save_video_flag = value;
				if (save_video_flag && !startSaveVideo) {
					startSaveVideo = true;
					Directory.CreateDirectory("video");
					saveVideo = new Thread(SaveVideo);
					saveVideo.Start();
				}
			}
		}
		private Thread saveVideo = null;
		private bool startSaveVideo = false;
		private DateTime endFrame = DateTime.Now;
		/// <summary>
		/// Checks once a second. The batch threshold is one minute of frames at the last measured
		/// rate: at fps 25, fpss is 1500, so 1501 entries in save trigger a write, as do 10 s with
		/// no new frame. While fps is 0, any entry passes the first test. The -1 configuration is
		/// written first and stays in save for later batches; the frame keys walked are removed
		/// after the write.
		/// </summary>
		private void SaveVideo() {
			while (startSaveVideo) {
				int fpss = fps * 60;
				if (save.Count > fpss || (DateTime.Now - endAddSaveVideo).TotalSeconds > 10) {

					Queue<byte[]> bufSave = new Queue<byte[]>();
					if (save.ContainsKey(-1)) {
						List<long> del = new List<long>();
						bufSave.Enqueue(save[-1]);
						int fr = save.Count;
						foreach (long z in save.Keys.OrderBy(zn => zn).ToArray()) {
							if (fr-- <= 0) {
								break;
							}
							if (z == -1) continue;
							if (save.TryGetValue(z, out byte[] b)) bufSave.Enqueue(b);
							del.Add(z);
						}
						Save(bufSave);
						foreach (long z in del) save.TryRemove(z, out byte[] b);
					}
				}
				Thread.Sleep(1000);
			}
		}
		/// <summary>
		/// Flushes save_buff to a .vs file, waits 300 ms, ends the SaveVideo loop and writes all
		/// remaining save entries, in frame order, to one last .ts file. The finalizer calls it
		/// too.
		/// </summary>
		public void Close() {
			savevideo();
			Thread.Sleep(300);
			try {
				startSaveVideo = false;
				Queue<byte[]> bufSave = new Queue<byte[]>();
				if (save.ContainsKey(-1)) {
					bufSave.Enqueue(save[-1]);
					foreach (KeyValuePair<long, byte[]> z in save.OrderBy(zn => zn.Key)) {
						if (z.Key == -1) continue;
						bufSave.Enqueue(z.Value);
						save.TryRemove(z.Key, out byte[] b);
					}
					Save(bufSave);
				}
			} catch (Exception ex) {
				Console.WriteLine(ex);
			}
		}
		~Decoder() {
			Close();
		}
		bool blockSaveVideo = false;
		DateTime endAddSaveVideo = DateTime.Now;
		/// <summary>
		/// Frame data by frame number for .ts output; key -1 holds the configuration that Save puts
		/// first.
		/// </summary>
		ConcurrentDictionary<long, byte[]> save = new ConcurrentDictionary<long, byte[]>();
		/// <summary>
		/// Whole-number rate from the latest one-second measurement; it sets the SaveVideo batch
		/// size.
		/// </summary>
		int fps = 0;
		/// <summary>
		/// Conversion buffer for GetImg, kept between calls and reallocated only when a picture
		/// needs more bytes than the End pointer allows.
		/// </summary>
		private unsafe sbyte* pConvertedFrameBuffer = null;
		private unsafe sbyte* pConvertedFrameBufferEnd = null;
		/// <summary>
		/// Writes save_buff to video\&lt;timestamp&gt;.vs: one zero byte, then each block as an
		/// int32 length followed by its bytes. Failures, including an existing file with the same
		/// second, go to the error log.
		/// </summary>
		private unsafe void savevideo() {
			if (save_buff.Count == 0) return;
			// The lock stops Close and the threads started by addFrame from writing the queue at
			// the same time.
			lock (block) {
				string path = String.Format("{0}\\{1}\\", Directory.GetCurrentDirectory(), "video");
				try {
					using (FileStream f1 = new FileStream(String.Format("{0}{1:yyyyMMddHHmmss}.vs", path, DateTime.Now), FileMode.CreateNew)) {
						f1.WriteByte(0);
						BinaryWriter writer = new BinaryWriter(f1);
						while (save_buff.TryDequeue(out byte[] mass)) {
							writer.Write(mass.Count());
							writer.Write(mass);
						}
						writer.Flush();
						writer.Close();
						f1.Close();
					}
				} catch (Exception ex) {
					Program.ErrWrite(ex);
				}
			}
		}
		/// <summary>
		/// Writes video\&lt;timestamp&gt;.ts: the first block is the configuration, the rest are
		/// frames; a queue with no frame writes no file.
		/// </summary>
		private void Save(Queue<byte[]> bufSave) {
			if (bufSave.Count < 2) return;
			try {
				VideoReader.SaveVideo video = new VideoReader.SaveVideo(Path.Combine(Directory.GetCurrentDirectory(), "video", String.Format("{0:yyyyMMddHHmmss}.ts", DateTime.Now)), bufSave.Dequeue());
				try {
					video.Write(bufSave);
				} finally {
					video.Close();
				}
			} catch (Exception ex) {
				Program.ErrWrite(ex);
			}
		}
		/// <summary>
		/// One stored frame: num is its number, key is the number of the key frame it needs for
		/// decoding, and data is the configuration followed by the frame bytes.
		/// </summary>
		public struct Fram {
			public long num;
			public long key;
			public byte[] data;
			public Fram(long Num, long Key, byte[] Data) {
				num = Num;
				key = Key;
				data = Data;
			}
		}
		public double FPS = 0;
		private int frameForFPS = 0;
		private DateTime timeForFPS = DateTime.MinValue;
		Queue<double> fpsAver = new Queue<double>();

		#region Простой декодер
		/// <summary>
		/// Held frames by number; TrimBuffer keeps at most 9000.
		/// </summary>
		public ConcurrentDictionary<long, Fram> frames = new ConcurrentDictionary<long, Fram>();
		/// <summary>
		/// With saving on, the first record of each .vs batch is the configuration. Each frame
		/// record starts with 1 when the frame is its own key frame (key == num) and with 0
		/// otherwise. The -1 configuration entry is set once and is not replaced by later
		/// configurations.
		/// </summary>
		private void addFrame(long num, long endkey, byte[] conf, byte[] mas) {
			Fram fram = new Fram(num, endkey, conf.Concat(mas).ToArray());
			frames.TryAdd(num, fram);
			if (save_video) {
				if (save_buff.Count == 0)
					save_buff.Enqueue(conf);
				byte[] buf;
				if (fram.key == fram.num)
					buf = new byte[] { 1 };
				else buf = new byte[] { 0 };
				save_buff.Enqueue(buf.Concat(fram.data).ToArray());
				save.TryAdd(num, fram.data);
			}
			// Past 14400 queued records, a new thread writes the queue to a .vs file.
			if (save_buff.Count > 14400) new Thread(() => savevideo()).Start();
			if (!save.ContainsKey(-1))
				save.TryAdd(-1, conf);
			endAddSaveVideo = DateTime.Now;
			outstr.Enqueue(String.Format("{0};{1};{2};{3:HH:mm:ss.fffffff}", num, endkey, mas.Length, DateTime.Now));
			++num;
			frameForFPS++;
			if (timeForFPS == DateTime.MinValue) timeForFPS = DateTime.Now;
			// Once more than a second has passed, rate = frames / elapsed seconds; for example, 50
			// frames in 2.0 s gives 25. FPS averages the stored rates before the oldest is
			// dropped, so it covers up to 61 measurements.
			if ((DateTime.Now - timeForFPS).TotalSeconds > 1) {
				double fps = frameForFPS / (DateTime.Now - timeForFPS).TotalSeconds;
				fpsAver.Enqueue(fps);
				this.fps = (int)fps;
				FPS = fpsAver.Average();
				if (fpsAver.Count > 60) fpsAver.Dequeue();
				frameForFPS = 0;
				timeForFPS = DateTime.Now;
			}
		}
		bool dec = false;
		/// <summary>
		/// Layout: int32 starting frame number at offset 0, int32 configuration length at 4,
		/// configuration bytes from 8, then repeated int32 length and frame bytes. Frames are
		/// numbered on from the start and all carry it as their key: start 100 with three frames
		/// gives 100, 101 and 102, each with key 100. A parse exception is printed, and frames
		/// added before it stay.
		/// </summary>
		public void AddFrameArray(byte[] buf) {
			endFrame = DateTime.Now;
			DateTime nowDateS = DateTime.Now;
			try {
				long num = BitConverter.ToInt32(buf, 0);
				long numstart = num;
				// The batch's configuration becomes configN, so AddNNFrame uses it afterwards too.
				configN = buf.Skip(8).Take(BitConverter.ToInt32(buf, 4)).ToArray();
				buf = buf.Skip(configN.Length + 8).ToArray();
				int f = 0;

				while (f < buf.Length) {
					byte[] mas = buf.Skip(f + 4).Take(BitConverter.ToInt32(buf, f)).ToArray();
					f += (mas.Length + 4);
					addFrame(numstart, num, configN, mas);
					numstart++;
				}
				TrimBuffer();
			} catch (Exception ex) {
				Console.WriteLine(ex);
			}
			t_Frame.Enqueue((DateTime.Now - nowDateS).TotalMilliseconds);
		}

		/// <summary>
		/// First byte 2 carries a new configuration. Byte 1 marks a key frame, with its big-endian
		/// number in bytes 1–4 and data from byte 5. Any other value adds the big-endian key frame
		/// number in bytes 5–8, with data from byte 9. Frames that arrive before any configuration
		/// are dropped.
		/// </summary>
		public void AddNNFrame(byte[] buf) {
			endFrame = DateTime.Now;
			DateTime nowDateS = DateTime.Now;
			if (buf[0] == 2) {
				outstr.Enqueue("!");
				configN = buf.Skip(1).ToArray();
			}
			else if (configN != null) {
				// Reversing turns the big-endian bytes into the order BitConverter reads on a
				// little-endian machine: 00 00 01 2C gives 300.
				long numstart = BitConverter.ToInt32(buf.Skip(1).Take(4).Reverse().ToArray(), 0);
				byte[] mas = new byte[0];
				if (buf[0] == 1) {
					endkey = numstart;
					mas = buf.Skip(5).ToArray();
				}
				else {
					endkey = BitConverter.ToInt32(buf.Skip(5).Take(4).Reverse().ToArray(), 0);
					mas = buf.Skip(9).ToArray();
				}

				outstr.Enqueue(String.Format("{0};{1};{2:HH:mm:ss.fffffff}", numstart, endkey, DateTime.Now));
				try {
					addFrame(numstart, endkey, configN, mas);
					TrimBuffer();
				} catch (Exception ex) {
					Console.WriteLine(numstart);
					Console.WriteLine(ex.Message);
					Console.WriteLine(ex.StackTrace);
				}
				t_Frame.Enqueue((DateTime.Now - nowDateS).TotalMilliseconds);
			}

		}

		/// <summary>
		/// Removes the smallest numbers first until 9000 frames remain.
		/// </summary>
		private void TrimBuffer() {
			while (frames.Count > 9000) {
				long min = frames.Keys.Min();
				frames.TryRemove(min, out Fram fr);
			}
		}
		#endregion
		#endregion
		#region GatFrame

		/// <summary>
		/// Frame lines for the log, drained by WriteLog.
		/// </summary>
		ConcurrentQueue<string> outstr = new ConcurrentQueue<string>();
		ConcurrentQueue<string> outstr1 = new ConcurrentQueue<string>();
		/// <summary>
		/// Records for .vs files, drained by savevideo.
		/// </summary>
		ConcurrentQueue<byte[]> save_buff = new ConcurrentQueue<byte[]>();
		object block = new object();
		string name = "";

		/// <summary>
		/// Number and key of the last frame GetImg decoded; a request for the next frame of the
		/// same key decodes only that packet.
		/// </summary>
		long GetImgEndFrame = 0;
		long GetImgEndKey = 0;
		AVCodecContext* pCodecContext = null;
		AVPacket* pPacket = null;
		AVFrame* pFrame = null;
		SwsContext* pConvertContext = null;
		/// <summary>
		/// Decodes frame num, replaying from its key frame unless it follows the last decoded
		/// frame of the same key; null when the frame is not held or gives no picture.
		/// </summary>
		public Bitmap GetImg(long num) {
			if (!frames.TryGetValue(num, out Fram fram)) return null;
			if (!dec) {
				codec = avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
				pCodecContext = avcodec_alloc_context3(codec);
				avcodec_open2(pCodecContext, codec, null);
				pPacket = av_packet_alloc();
				pFrame = av_frame_alloc();
				dec = true;
			}
			bool got = false;
			// Otherwise the decoder is flushed and every held frame from the key frame up to num
			// is sent again. Absent numbers are skipped, and got reflects only the last one sent.
			if (fram.key == GetImgEndKey && num == GetImgEndFrame + 1) got = DecodeFrame(fram.data);
			else {
				avcodec_flush_buffers(pCodecContext);
				for (long n = fram.key; n <= num; n++)
					if (frames.TryGetValue(n, out Fram f)) got = DecodeFrame(f.data);
			}
			// Recorded even when no picture came out.
			GetImgEndFrame = num;
			GetImgEndKey = fram.key;
			if (!got) return null;

			int width = pFrame->width;
			int height = pFrame->height;
			// Alignment 4 makes each row width*3 rounded up to a multiple of 4. That is the same
			// stride GDI+ uses for Format24bppRgb, whose byte order is also B, G, R, so one block
			// copy fills the bitmap. Width 1001 gives rows of 3004 bytes.
			int size = av_image_get_buffer_size(AVPixelFormat.AV_PIX_FMT_BGR24, width, height, 4);
			if (pConvertedFrameBufferEnd - pConvertedFrameBuffer < size) {
				av_free(pConvertedFrameBuffer);
				pConvertedFrameBuffer = (sbyte*)av_malloc((ulong)size);
				pConvertedFrameBufferEnd = pConvertedFrameBuffer + size;
			}
			byte_ptrArray4 dstData = new byte_ptrArray4();
			int_array4 dstLinesize = new int_array4();
			av_image_fill_arrays(ref dstData, ref dstLinesize, (byte*)pConvertedFrameBuffer, AVPixelFormat.AV_PIX_FMT_BGR24, width, height, 4);
			// The cached context is reused while the size and formats stay the same.
			pConvertContext = sws_getCachedContext(pConvertContext, width, height, (AVPixelFormat)pFrame->format,
				width, height, AVPixelFormat.AV_PIX_FMT_BGR24, SWS_BILINEAR, null, null, null);
			sws_scale(pConvertContext, pFrame->data, pFrame->linesize, 0, height, dstData, dstLinesize);
			Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
			Buffer.MemoryCopy(pConvertedFrameBuffer, (void*)bitmapData.Scan0, size, size);
			bitmap.UnlockBits(bitmapData);
			return bitmap;
		}
		/// <summary>
		/// Sends one packet and takes at most one picture; returns false when the decoder has none
		/// ready, as when it is still holding frames back.
		/// </summary>
		private bool DecodeFrame(byte[] data) {
			fixed (byte* p = data) {
				pPacket->data = p;
				pPacket->size = data.Length;
				avcodec_send_packet(pCodecContext, pPacket);
			}
			return avcodec_receive_frame(pCodecContext, pFrame) == 0;
		}
		/// <summary>
		/// Sends the queued frame lines to the log.
		/// </summary>
		public void WriteLog() {
			while (outstr.TryDequeue(out string str)) Program.LogWrite("frame", str);
		}

		#endregion
		/// <summary>
		/// Latest configuration, prepended to every stored frame; null until one arrives.
		/// </summary>
		byte[] configN = null;
		#endregion
		string nam0 = "";
	}
}
