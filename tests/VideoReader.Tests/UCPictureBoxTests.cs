/*
 * Tests UCPictureBox: Rotate and Flip combine into a single RotateFlipType, rePoint maps a control
 * point onto a 320x240 image under that transform, and zoom is clamped at both ends.
 */
using System.Drawing;
using Xunit;

namespace VideoReader.Tests {
	public class UCPictureBoxTests {
		[Theory]
		[InlineData(0, 2, RotateFlipType.Rotate180FlipX)]
		[InlineData(90, 3, RotateFlipType.Rotate270FlipNone)]
		[InlineData(180, 3, RotateFlipType.RotateNoneFlipNone)]
		[InlineData(270, 1, RotateFlipType.Rotate270FlipX)]
		[InlineData(45, 1, RotateFlipType.RotateNoneFlipNone)]
		public void RotateAndFlipGiveOneRotateFlipType(int rotate, int flip, RotateFlipType expected) {
			UCPictureBox box = new UCPictureBox();
			box.Rotate = rotate;
			box.Flip = flip;
			Assert.Equal(expected, box.RotateFlip);
		}

		[Theory]
		[InlineData(0, 1, 310, 20)]
		[InlineData(90, 0, 20, 230)]
		[InlineData(180, 2, 310, 20)]
		[InlineData(270, 3, 20, 230)]
		public void RePointFollowsRotationAndFlip(int rotate, int flip, int x, int y) {
			UCPictureBox box = new UCPictureBox();
			box.SizeImage = new Size(320, 240);
			box.Rotate = rotate;
			box.Flip = flip;
			Assert.Equal(new Point(x, y), box.rePoint(new Point(10, 20)));
		}

		[Fact]
		public void ZoomStaysBetweenATenthAndThree() {
			UCPictureBox box = new UCPictureBox();
			for (int i = 0; i < 100; i++) box.Zoom(true);
			// After 100 zoom-ins, the limit makes (100,100) map to (300,300).
			Assert.Equal(new Point(300, 300), box.rePoint(new Point(100, 100)));
			for (int i = 0; i < 100; i++) box.Zoom(false);
			// After 100 zoom-outs, the opposite limit maps (100,100) to (10,10).
			Assert.Equal(new Point(10, 10), box.rePoint(new Point(100, 100)));
		}
	}
}
