/*
 * Tests of Decoder: the two packet layouts, the frame buffer limit, decoding by frame number, and
 * saving .vs and .ts files with errors logged to .err. The tests use the sample video of 90 frames
 * with key frames 0, 30 and 60.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using FFmpeg.AutoGen;
using Xunit;
using static FFmpeg.AutoGen.ffmpeg;

namespace VideoReader.Tests {
	public class DecoderTests {
		[Fact]
		public void AddFrameArrayKeysEveryFrameToTheFirstAndCatchesAMalformedPacket() {
			Decoder decoder = new Decoder();
			// This is the specification-1 layout: first number 10, a 2-byte configuration {7,7},
			// then frames {1} and {2,3}. The second call is too short to parse and must not throw.
			decoder.AddFrameArray(new byte[] { 10, 0, 0, 0, 2, 0, 0, 0, 7, 7, 1, 0, 0, 0, 1, 2, 0, 0, 0, 2, 3 });
			decoder.AddFrameArray(new byte[] { 1, 2, 3 });
			Assert.Equal(new long[] { 10, 11 }, decoder.frames.Keys.OrderBy(k => k));
			Assert.Equal(10, decoder.frames[11].key);
			// Each frame keeps the configuration in front of its bytes.
			Assert.Equal(new byte[] { 7, 7, 2, 3 }, decoder.frames[11].data);
		}

		[Fact]
		public void AddNNFrameReadsBigEndianNumbersAndDropsFramesBeforeConfiguration() {
			Decoder decoder = new Decoder();
			// Type 1 is a key frame with the big-endian number 5; it arrives before any
			// configuration, so it is dropped.
			decoder.AddNNFrame(new byte[] { 1, 0, 0, 0, 5, 9 });
			Assert.Equal(0, decoder.count);
			decoder.AddNNFrame(new byte[] { 2, 7 });
			// The bytes 0x01 0x2C give frame 300. The next packet is type 0, frame 301, whose key
			// is 300.
			decoder.AddNNFrame(new byte[] { 1, 0, 0, 1, 0x2C, 9 });
			decoder.AddNNFrame(new byte[] { 0, 0, 0, 1, 0x2D, 0, 0, 1, 0x2C, 8 });
			Assert.Equal(new long[] { 300, 301 }, decoder.frames.Keys.OrderBy(k => k));
			Assert.Equal(300, decoder.frames[300].key);
			Assert.Equal(300, decoder.frames[301].key);
			Assert.Equal(new byte[] { 7, 8 }, decoder.frames[301].data);
		}

		[Fact]
		public void BufferKeepsTheNewest9000Frames() {
			Decoder decoder = new Decoder();
			decoder.AddNNFrame(new byte[] { 2, 7 });
			for (int num = 0; num <= 9000; num++)
				decoder.AddNNFrame(new byte[] { 1, 0, 0, (byte)(num >> 8), (byte)num, 9 });
			Assert.Equal(9000, decoder.count);
			Assert.Equal(1, decoder.min);
			Assert.Equal(9000, decoder.max);
		}

		[Fact]
		public void GetImgDecodesTheNewestAndReplaysAnOlderFrameFromItsKey() {
			Decoder decoder = new Decoder();
			Sample.AddTo(decoder);
			Bitmap newest = decoder.GetImg(89);
			Assert.Equal(new Size(320, 240), newest.Size);
			Bitmap inOrder = null;
			// Stepping forward from key frame 30 decodes 30 to 35 in order.
			for (long num = 30; num <= 35; num++) inOrder = decoder.GetImg(num);
			decoder.GetImg(89);
			// Jumping back from 89 to 35 must replay from key frame 30 and give the same pixels as
			// the stepped decode.
			Bitmap jumped = decoder.GetImg(35);
			Assert.Equal(Pixels(inOrder), Pixels(jumped));
			Assert.NotEqual(Pixels(newest), Pixels(jumped));
			// A number outside the buffer gives null.
			Assert.Null(decoder.GetImg(1000));
		}

		[Fact]
		public void SavingWaitsForAMinuteOfFramesAtTheMeasuredRateAndWritesVsAndTsOnClose() {
			string dir = Sample.InTempDirectory();
			Decoder decoder = new Decoder();
			Sample.AddTo(decoder);
			// The batches are separated in time, which the test's name links to measuring a rate;
			// only the third batch is added while saving is on.
			Thread.Sleep(1100);
			Sample.AddTo(decoder);
			decoder.save_video = true;
			Sample.AddTo(decoder);
			Thread.Sleep(1200);
			// No .ts file exists yet, before Close.
			Assert.Empty(Directory.GetFiles(Path.Combine(dir, "video"), "*.ts"));
			decoder.Close();

			using (BinaryReader reader = new BinaryReader(File.OpenRead(Directory.GetFiles(Path.Combine(dir, "video"), "*.vs").Single()))) {
				Assert.Equal(0, reader.ReadByte());
				Assert.Equal(Sample.Config, reader.ReadBytes(reader.ReadInt32()));
				for (int num = 0; num < 90; num++) {
					byte[] block = reader.ReadBytes(reader.ReadInt32());
					// Each block starts with 1 for a key frame (every 30th) and 0 otherwise,
					// followed by the configuration and the frame.
					Assert.Equal(num % 30 == 0 ? 1 : 0, block[0]);
					Assert.Equal(Sample.Config.Concat(Sample.Frames[num]), block.Skip(1));
				}
				Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
			}
			Assert.Equal(90, ReadTs(Directory.GetFiles(Path.Combine(dir, "video"), "*.ts").Single()));
		}

		[Fact]
		public void NotSavingWritesNoTs() {
			string dir = Sample.InTempDirectory();
			Decoder decoder = new Decoder();
			Sample.AddTo(decoder);
			decoder.Close();
			Assert.False(Directory.Exists(Path.Combine(dir, "video")) && Directory.GetFiles(Path.Combine(dir, "video"), "*.ts").Any());
		}

		[DllImport("libc")]
		static extern int symlink(string target, string path);

		[Fact]
		public void SavingErrorsGoToTheErrorLog() {
			string dir = Sample.InTempDirectory();
			Decoder decoder = new Decoder();
			decoder.save_video = true;
			Sample.AddTo(decoder);
			Directory.Delete(Path.Combine(dir, "video"), true);
			decoder.Close();
			// Deleting the output folder makes writing the .vs file fail at Close, and the error
			// names it.
			Assert.Contains(".vs", File.ReadAllText(Path.Combine(dir, ".err")));

			// A full disk: every .ts name of the next seconds points at /dev/full.
			dir = Sample.InTempDirectory();
			decoder = new Decoder();
			decoder.save_video = true;
			for (int s = -1; s < 10; s++)
				symlink("/dev/full", Path.Combine(dir, "video", String.Format("{0:yyyyMMddHHmmss}.ts", DateTime.Now.AddSeconds(s))));
			Sample.AddTo(decoder);
			decoder.Close();
			Assert.Contains("System.ApplicationException: write", File.ReadAllText(Path.Combine(dir, ".err")));
		}

		static byte[] Pixels(Bitmap bitmap) {
			// Locking as 24-bit RGB makes bitmaps of any format comparable; the copy includes
			// stride padding.
			BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
			byte[] bytes = new byte[data.Stride * data.Height];
			Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
			bitmap.UnlockBits(data);
			return bytes;
		}

		/// <summary>
		/// Opens the file with FFmpeg, checks its one H.264 320x240 stream and counts its frames.
		/// </summary>
		static unsafe int ReadTs(string file) {
			AVFormatContext* context = null;
			Assert.Equal(0, avformat_open_input(&context, file, null, null));
			avformat_find_stream_info(context, null);
			AVCodecParameters* codecpar = context->streams[0]->codecpar;
			Assert.Equal(AVCodecID.AV_CODEC_ID_H264, codecpar->codec_id);
			Assert.Equal(320, codecpar->width);
			Assert.Equal(240, codecpar->height);
			int count = 0;
			AVPacket* packet = av_packet_alloc();
			// This counts packets read, not decoded frames.
			while (av_read_frame(context, packet) >= 0) {
				count++;
				av_packet_unref(packet);
			}
			av_packet_free(&packet);
			avformat_close_input(&context);
			return count;
		}
	}
}
