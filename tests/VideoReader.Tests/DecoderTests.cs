using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace VideoReader.Tests {
	public class DecoderTests {
		[Fact]
		public void AddFrameArrayKeysEveryFrameToTheFirstAndCatchesAMalformedPacket() {
			Decoder decoder = new Decoder();
			decoder.AddFrameArray(new byte[] { 10, 0, 0, 0, 2, 0, 0, 0, 7, 7, 1, 0, 0, 0, 1, 2, 0, 0, 0, 2, 3 });
			decoder.AddFrameArray(new byte[] { 1, 2, 3 });
			Assert.Equal(new long[] { 10, 11 }, decoder.frames.Keys.OrderBy(k => k));
			Assert.Equal(10, decoder.frames[11].key);
			Assert.Equal(new byte[] { 7, 7, 2, 3 }, decoder.frames[11].data);
		}

		[Fact]
		public void AddNNFrameReadsBigEndianNumbersAndDropsFramesBeforeConfiguration() {
			Decoder decoder = new Decoder();
			decoder.AddNNFrame(new byte[] { 1, 0, 0, 0, 5, 9 });
			Assert.Equal(0, decoder.count);
			decoder.AddNNFrame(new byte[] { 2, 7 });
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
			for (long num = 30; num <= 35; num++) inOrder = decoder.GetImg(num);
			decoder.GetImg(89);
			Bitmap jumped = decoder.GetImg(35);
			Assert.Equal(Pixels(inOrder), Pixels(jumped));
			Assert.NotEqual(Pixels(newest), Pixels(jumped));
			Assert.Null(decoder.GetImg(1000));
		}

		static byte[] Pixels(Bitmap bitmap) {
			BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
			byte[] bytes = new byte[data.Stride * data.Height];
			Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
			bitmap.UnlockBits(data);
			return bytes;
		}
	}
}
