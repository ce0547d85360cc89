/*
 * Draws an Image rotated and mirrored, with mouse-wheel zoom and drag panning. Setting Rotate or
 * Flip recomputes RotateFlip and repaints. Painting copies the image, applies RotateFlip, and
 * stretches a window of it over the whole control; the window starts at PointImage and is the
 * control size times scale. rePoint maps a point through the same scale, offset, rotation and
 * mirroring, using SizeImage as the frame size.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VideoReader {
	public class UCPictureBox : UserControl {

		/// <summary>
		/// Frame size that rePoint mirrors against; 1280x720 until SizeImage is set.
		/// </summary>
		private Size size = new Size(1280, 720);
		public RotateFlipType RotateFlip;
		/// <summary>
		/// Source pixels per control pixel, kept between 0.1 and 3; a larger value shows more of
		/// the image at a smaller size.
		/// </summary>
		private float scale = 1.0f;
		/// <summary>
		/// Top-left corner of the drawn window in image pixels; dragging keeps both coordinates at
		/// 0 or more.
		/// </summary>
		private Point PointImage = new Point(0, 0);
		private int rotate = 0;
		/// <summary>
		/// Rotations 0, 90, 180 and 270 are mapped; any other value draws the image unrotated and
		/// unflipped.
		/// </summary>
		public int Rotate
		{
			get { return rotate; }
			set {
				rotate = value;
				RoutFlip();
			}
		}
		private int flip = 0;
		/// <summary>
		/// 0 - none 1 -X 2 -Y 3 -X+Y
		/// </summary>
		public int Flip  // 0 - none 1 -X 2 -Y 3 -X+Y
		{
			get { return flip; }
			set {
				flip = value;
				RoutFlip();
			}
		}
		private Image image;
		public Image Image {
			get { return image; }
			set { image = value; }
		}
		public Size SizeImage {
			get { return size; }
			set { size = value; }
		}
		#region конструктор, деструктор
		public UCPictureBox() {
			InitializeComponent();
			this.DoubleBuffered = true;
		}
		/// <summary>
		/// A vertical flip is written as Rotate180 plus FlipX, and flipping both ways as a 180°
		/// turn: rotate 90 with flip 2 gives Rotate270FlipX. Combinations outside the table leave
		/// RotateNoneFlipNone.
		/// </summary>
		private void RoutFlip() {
			RotateFlipType rotateflip = RotateFlipType.RotateNoneFlipNone;
			if (rotate == 0 && flip == 1) rotateflip = RotateFlipType.RotateNoneFlipX;
			else if (rotate == 0 && flip == 2) rotateflip = RotateFlipType.Rotate180FlipX;
			else if (rotate == 0 && flip == 3) rotateflip = RotateFlipType.Rotate180FlipNone;

			else if (rotate == 90 && flip == 0) rotateflip = RotateFlipType.Rotate90FlipNone;
			else if (rotate == 90 && flip == 1) rotateflip = RotateFlipType.Rotate90FlipX;
			else if (rotate == 90 && flip == 2) rotateflip = RotateFlipType.Rotate270FlipX;
			else if (rotate == 90 && flip == 3) rotateflip = RotateFlipType.Rotate270FlipNone;

			else if (rotate == 180 && flip == 0) rotateflip = RotateFlipType.Rotate180FlipNone;
			else if (rotate == 180 && flip == 1) rotateflip = RotateFlipType.Rotate180FlipX;
			else if (rotate == 180 && flip == 2) rotateflip = RotateFlipType.RotateNoneFlipX;
			else if (rotate == 180 && flip == 3) rotateflip = RotateFlipType.RotateNoneFlipNone;

			else if (rotate == 270 && flip == 0) rotateflip = RotateFlipType.Rotate270FlipNone;
			else if (rotate == 270 && flip == 1) rotateflip = RotateFlipType.Rotate270FlipX;
			else if (rotate == 270 && flip == 2) rotateflip = RotateFlipType.Rotate90FlipX;
			else if (rotate == 270 && flip == 3) rotateflip = RotateFlipType.Rotate90FlipNone;

			RotateFlip = rotateflip;
			this.Refresh();
		}

		#endregion
		/// <summary>
		/// Scales and offsets the point, turns it inside size, then mirrors it. With Rotate 90,
		/// scale 1, PointImage 0 and size 1280x720, (100, 50) becomes (50, 620); adding Flip 1
		/// gives (1230, 620).
		/// </summary>
		public Point rePoint(Point point) {
			Point newP = new Point();
			if (Rotate == 0) {
				newP.X = (int)((point.X) * scale) + PointImage.X;
				newP.Y = (int)((point.Y) * scale) + PointImage.Y;
			}
			else if (Rotate == 90) {
				newP.X = (int)((point.Y) * scale) + PointImage.Y;
				newP.Y = size.Height - ((int)((point.X) * scale) + PointImage.X);
			}
			else if (Rotate == 180) {
				newP.X = size.Width - ((int)((point.X) * scale) + PointImage.X);
				newP.Y = size.Height - ((int)((point.Y) * scale) + PointImage.Y);
			}
			else if (Rotate == 270) {
				newP.X = size.Width - ((int)((point.Y) * scale) + PointImage.Y);
				newP.Y = (int)((point.X) * scale) + PointImage.X;
			}
			if (Flip == 1 || Flip == 3) {
				newP.X = size.Width - newP.X;
			}
			if (Flip == 2 || Flip == 3) {
				newP.Y = size.Height - newP.Y;
			}
			return newP;
		}
		#region Метод рисования/Zoom
		/// <summary>
		/// Each step changes scale by 4% of its current value, so zooming in then out does not
		/// return exactly: 1.0 becomes 1.04, then 0.9984.
		/// </summary>
		public void Zoom(bool zoom) {
			if (zoom) {
				scale += (scale / 25);
			}
			else {
				scale -= (scale / 25);
			}
			if (scale > 3) scale = 3;
			if (scale < 0.1) scale = 0.1f;
			this.Refresh();
		}
		protected override void OnPaintBackground(PaintEventArgs e) {
			// With an 800-pixel-wide control and scale 1.5, 1200 source pixels are squeezed into
			// 800.
			Rectangle cut = new Rectangle(PointImage.X, PointImage.Y, Convert.ToInt32(this.Width * scale), Convert.ToInt32(this.Height * scale));
			if (image != null) {
				// Rotating a copy leaves the stored image unchanged, so each paint starts from the
				// original; the copy is disposed after drawing.
				Bitmap imageBox = new Bitmap(image);
				imageBox.RotateFlip(RotateFlip);
				e.Graphics.Clear(this.BackColor);
				if (RotateFlip == RotateFlipType.RotateNoneFlipNone || RotateFlip == RotateFlipType.Rotate180FlipNone)
					e.Graphics.DrawImage(imageBox, new Rectangle(0, 0, this.Width, this.Height), cut.X, cut.Y, cut.Width, cut.Height, GraphicsUnit.Pixel);
				else
					e.Graphics.DrawImage(imageBox, new Rectangle(0, 0, this.Width, this.Height), cut.X, cut.Y, cut.Width, cut.Height, GraphicsUnit.Pixel);
				imageBox.Dispose();
			}
			else base.OnPaintBackground(e);
		}
		protected override void OnMouseWheel(MouseEventArgs e) {
			// Wheel down raises scale, showing more of the image; wheel up lowers it.
			if (e.Delta < 0) {
				Zoom(true);
			}
			else {
				Zoom(false);
			}
		}
		#endregion
		#region Mause
		private bool Mousestart = false;
		private Point mousestart;
		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			Mousestart = true;
			mousestart = e.Location;
		}
		protected override void OnMouseUp(MouseEventArgs e) {
			base.OnMouseUp(e);
			Mousestart = false;
		}
		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);
			if (Mousestart) {
				// The window moves opposite to the mouse: dragging 10 pixels right lowers
				// PointImage.X by 10.
				PointImage.X += (mousestart.X - e.X);
				PointImage.Y += (mousestart.Y - e.Y);
				mousestart = e.Location;
				if (PointImage.X < 0) PointImage.X = 0;
				if (PointImage.Y < 0) PointImage.Y = 0;
				this.Refresh();
			}
		}
		/// <summary>
		/// Leaving the control ends the drag, as releasing the button does.
		/// </summary>
		protected override void OnMouseLeave(EventArgs e) {
			base.OnMouseLeave(e);
			Mousestart = false;
		}
		#endregion

		private IContainer components = null;
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#region Windows Form Designer generated code
		private void InitializeComponent() {
			this.SuspendLayout();
			// 
			// UCPictureBox
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.Name = "UCPictureBox";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
