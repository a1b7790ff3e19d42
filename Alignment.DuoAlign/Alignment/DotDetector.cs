/*
 * Finds bright dots in a bitmap and returns their sub-pixel centres in full-resolution
 * coordinates. The bitmap is first shrunk by denominator, and blobs are found on the small copy.
 * DetectBlobs reads one byte per pixel through ActWithRowData, thresholds it, and grows rectangles
 * with ExpandBlobRect, sorted by area. DetectPointFromBlob then maps each rectangle back to the
 * full bitmap, crops it, and locates the centre with a cubed row/column projection centroid.
 * NoDetectableDotException signals a bitmap too small to shrink or a crop with no contrast.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace Alignment
{
	internal static class DotDetector
        {
		/// <summary>
		/// Returns the centroid of the first blob only, which is the largest because DetectBlobs
		/// sorts by descending area. NoDetectableDotException from a too-small bitmap or a flat
		/// crop propagates to the caller.
		/// </summary>
		public static System.Windows.Point DetectDot(Bitmap bitmap)
		{
			var result = new System.Windows.Point();
			Action<ICollection<Rectangle>> action = blobs => {
				foreach (var blob in blobs)
                                {
					result = DetectPointFromBlob(
						bitmap,
						blob,
						denominator
					);
					break;
				}
			};
			DetectDots(action, bitmap);
			return result;
		}

		/// <summary>
		/// Collects one centroid per blob, largest first. Blobs whose centroid cannot be computed
		/// are skipped, and a bitmap too small to shrink yields an empty collection instead of an
		/// exception.
		/// </summary>
		public static ICollection<System.Windows.Point> DetectDots(Bitmap bitmap)
		{
			ICollection<System.Windows.Point> result = new LinkedList<System.Windows.Point>();
			Action<ICollection<Rectangle>> action = blobs => {
				foreach (var blob in blobs)
                                {
					try {
						result.Add(
							DetectPointFromBlob(
								bitmap,
								blob,
								denominator
							)
						);
					} catch (NoDetectableDotException) {
					}
				}
			};
			try {
				DetectDots(action, bitmap);
			} catch (NoDetectableDotException) {
			}
			return result;
		}

		/// <summary>
		/// Shrinks the bitmap by denominator in each dimension with integer division, so a 641×480
		/// image becomes 320×240, then hands the blob rectangles, in scaled coordinates, to action.
		/// The scaled copy keeps the source pixel format, so only formats ActWithRowData accepts
		/// get through.
		/// </summary>
		private static void DetectDots(Action<ICollection<Rectangle>> action, Bitmap bitmap)
		{
			if (bitmap == null) {
				throw new ArgumentNullException("bitmap");
			}
			var scaleWidth = (bitmap.Width / denominator);
			var scaleHeight = (bitmap.Height / denominator);
			// A width or height below denominator, such as 1 pixel, scales to 0 and is reported as
			// no dot.
			if (scaleWidth <= 0 || scaleHeight <= 0) {
				throw new NoDetectableDotException();
			}
			using (Bitmap scaled = new Bitmap(scaleWidth, scaleHeight, bitmap.PixelFormat)) {
				using (Graphics graphics = Graphics.FromImage(scaled)) {
					graphics.DrawImage(bitmap, 0, 0, scaleWidth, scaleHeight);
				}
				ICollection<Rectangle> blobs = DetectBlobs(scaled);
				action(blobs);
			}
		}

		/// <summary>
		/// Widens min and max over one grey row, skipping two pixels at each end. Max rises only to
		/// the smallest of a pixel and its two neighbours, so a lone spike cannot set it: for 10,
		/// 200, 12 it rises to at most 10. Rows of four or fewer pixels change neither value.
		/// </summary>
		[ExcludeFromCodeCoverage]
		private static unsafe void UpdateMinMax(ref byte min, ref byte max, byte[] row) {
			fixed (byte* a = row) {
				var l = row.Length - 2;
				for (var i = 2; i < l; ++i) {
					if (a[i] < min) {
						min = a[i];
					}
					if (max < a[i]) {
						max = Math.Max(max, Math.Min(a[i], Math.Min(a[i - 1], a[i + 1])));
					}
				}
			}
		}

		/// <summary>
		/// Divisor used both to shrink the image for blob search and, in DetectPointFromBlob, to
		/// scale blob rectangles back up.
		/// </summary>
		private static int denominator = 2;

		/// <summary>
		/// Growth state for one side of a rectangle. Check means the adjacent line still needs
		/// testing, Expand means a bright pixel was found and the side grows by one, and Idle means
		/// nothing to do that way.
		/// </summary>
		private enum ExpandState
		{
			Idle,
			Check,
			Expand
		}

		/// <summary>
		/// Copies the locked pixel bytes into a managed array and calls action once per row, top to
		/// bottom, with the row offset (y × Stride), the bytes per pixel and y. Callers read only
		/// the first byte of each pixel, which in these GDI+ formats is the blue channel. The bits
		/// are unlocked even if action throws.
		/// </summary>
		private static void ActWithRowData(Action<byte[], int, int, int> action, Bitmap bitmap)
		{
			int pixelSize = 0;
			switch (bitmap.PixelFormat)
			{
			case PixelFormat.Format24bppRgb:
				pixelSize = 3;
				break;
			case PixelFormat.Format32bppArgb:
				pixelSize = 4;
				break;
			default:
				throw new ArgumentException("The pixel-format \"" + bitmap.PixelFormat + "\"is not supported");
			}
			var data = bitmap.LockBits(new Rectangle(new Point(0, 0), bitmap.Size), ImageLockMode.ReadOnly, bitmap.PixelFormat);
			try {
				var length = data.Stride * data.Height;
				var rgbValues = new byte[length];
				Marshal.Copy(data.Scan0, rgbValues, 0, length);
				for (var y = 0; y < bitmap.Height; ++y) {
					action(rgbValues, y * data.Stride, pixelSize, y);
				}
			} finally {
				bitmap.UnlockBits(data);
			}
		}

		/// <summary>
		/// Grows a 1×1 rectangle at start to box a bright region. It never grows upward and starts
		/// with left Idle because DetectBlobs calls it at the first bright pixel left in row-major
		/// order, so nothing above it, or left of it in its row, is still bright. Each pass applies
		/// pending growth, then tests one side in the order left, right, down. Growing any side
		/// re-arms the others, and the loop ends when all three are Idle.
		/// </summary>
		private static Rectangle ExpandBlobRect(bool[][] brightArray, Point start)
		{
			var result = new Rectangle(start, new Size(1, 1));
			var left = ExpandState.Idle;
			var right = ExpandState.Check;
			var down = ExpandState.Check;
			while (
				left != ExpandState.Idle ||
				right != ExpandState.Idle ||
				down != ExpandState.Idle
			)
			{
				if (ExpandState.Expand == left) {
					--result.X;
					++result.Width;
					left = ExpandState.Check;
					// down to check non-dot sparks
					down = ExpandState.Check;
				}
				if (ExpandState.Expand == right) {
					++result.Width;
					right = ExpandState.Check;
					// down to check non-dot sparks
					down = ExpandState.Check;
				}
				if (ExpandState.Expand == down) {
					++result.Height;
					down = ExpandState.Check;
					// any direction to check non-dot sparks
					left = ExpandState.Check;
					right = ExpandState.Check;
				}
				if (ExpandState.Check == left) {
					left = CheckLeft(brightArray, result);
				} else if (ExpandState.Check == right) {
					right = CheckRight(brightArray, result);
				} else if (ExpandState.Check == down) {
					down = CheckDown(brightArray, result);
				}
			}
			return result;
		}

		private static ExpandState CheckLeft(bool[][] brightArray, Rectangle rect)
		{
			var result = ExpandState.Idle;
			var x = (rect.X - 1);
			if (0 <= x) {
				result = CheckLeftOrRight(brightArray, x, rect.Top, rect.Bottom);
			}
			return result;
		}

		private static ExpandState CheckRight(bool[][] brightArray, Rectangle rect)
		{
			var result = ExpandState.Idle;
			var x = rect.Right;
			// brightArray[0].Length is the grid width, since every row is allocated with the
			// bitmap width.
			if (x < brightArray[0].Length) {
				result = CheckLeftOrRight(brightArray, x, rect.Top, rect.Bottom);
			}
			return result;
		}

		/// <summary>
		/// Tests only the middle of the column beside the rectangle, trimming Indent(height) rows
		/// from each end, so a bright pixel beside a corner does not widen the blob.
		/// </summary>
		private static ExpandState CheckLeftOrRight(bool[][] brightArray, int x, int top, int bottom)
		{
			var result = ExpandState.Idle;
			var indent = Indent(bottom - top);
			top += indent;
			bottom -= indent;
			for (var y = top; y < bottom; ++y) {
				if (brightArray[y][x]) {
					result = ExpandState.Expand;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Tests the row just below the rectangle, trimmed by Indent(width) at each end. A
		/// rectangle of width 1 tests its single column.
		/// </summary>
		private static ExpandState CheckDown(bool[][] brightArray, Rectangle rect)
		{
			var result = ExpandState.Idle;
			var y = rect.Bottom;
			if (y < brightArray.Length) {
				var indent = Indent(rect.Width);
				var beginX = (rect.Left + indent);
				var endX = (rect.Right - indent);
				for (var x = beginX; x < endX; ++x) {
					if (brightArray[y][x]) {
						result = ExpandState.Expand;
						break;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the trim for each end: a quarter of the size up to 6, a third above. Size 4
		/// gives 1, so the middle 2 rows are tested; size 9 gives 3, so the middle 3 rows are
		/// tested; sizes under 4 give 0, so nothing is trimmed.
		/// </summary>
		private static int Indent(int size)
		{
			var result = (size / 4);
			if (6 < size) {
				result = (size / 3);
			}
			return result;
		}

		/// <summary>
		/// Clears the whole rectangle, not just its bright pixels, so nothing inside it starts
		/// another blob. Bright pixels outside the box can still start new blobs.
		/// </summary>
		private static void EraseBlob(bool[][] brightArray, Rectangle blob)
		{
			for (var y = blob.Y; y < blob.Bottom; ++y) {
				for (var x = blob.X; x < blob.Right; ++x) {
					brightArray[y][x] = false;
				}
			}
		}

		private static int Area(Rectangle input)
		{
			return input.Width * input.Height;
		}

		/// <summary>
		/// Maps a scaled blob back to full resolution with a one-pixel margin, clipped to the
		/// bitmap. With denominator 2, a blob at (10, 5) sized 3×2 becomes (19, 9) sized 8×6. The
		/// crop's centroid is offset by the crop origin to give full-image coordinates.
		/// </summary>
		private static System.Windows.Point DetectPointFromBlob
		(
			Bitmap fullBitmap,
			Rectangle scaledBlob,
			int denominator
		)
		{
			var margin = 1;
			var rect = new Rectangle();
			rect.X = ((scaledBlob.X * denominator) - margin);
			rect.X = Math.Max(0, rect.X);
			rect.Y = ((scaledBlob.Y * denominator) - margin);
			rect.Y = Math.Max(0, rect.Y);
			rect.Width = ((scaledBlob.Width * denominator) + (2 * margin));
			rect.Width = Math.Min((fullBitmap.Width - rect.X), rect.Width);
			rect.Height = ((scaledBlob.Height * denominator) + (2 * margin));
			rect.Height = Math.Min((fullBitmap.Height - rect.Y), rect.Height);

			// Since 'fullBitmap' may causes 'OutOfMemoryException'? somewhere
			// if it is used indirectly in the function 'SpecialCentroid',
			// create 'boundedBitmap' solely to feed the function 'SpecialCentroid'.
			using (Bitmap boundedBitmap = new Bitmap(rect.Width, rect.Height)) {
				using (Graphics graphics = Graphics.FromImage(boundedBitmap)) {
					graphics.DrawImage(
						fullBitmap,
						new Rectangle(new Point(0, 0), boundedBitmap.Size),
						rect,
						GraphicsUnit.Pixel
					);
				}
				// The crop is created in the default 32bpp ARGB format, so ActWithRowData accepts
				// it whatever format fullBitmap has.
				var centroid = SpecialCentroid(boundedBitmap);
				return new System.Windows.Point(rect.X + centroid.X, rect.Y + centroid.Y);
			}
		}

		/// <summary>
		/// Sums the first byte of each pixel into per-column and per-row totals, then finds the
		/// weighted mean of each axis separately. The result is in the crop's pixel-index
		/// coordinates.
		/// </summary>
		private static System.Windows.Point SpecialCentroid(Bitmap bitmap)
		{
			var columnArray = new ulong[bitmap.Width];
			var rowArray = new ulong[bitmap.Height];
			Action<byte[], int, int, int> action = (rgbValues, line, pixelSize, y) => {
				for (var x = 0; x < bitmap.Width; ++x)
				{
					var pixel = (ulong)rgbValues[line + (x * pixelSize)];
					columnArray[x] += pixel;
					rowArray[y] += pixel;
				}
			};
			ActWithRowData(action, bitmap);
			// Subtracting the smallest sum removes the background level, and cubing makes the
			// brightest lines dominate. Column sums 10, 12, 20, 12 become 0, 8, 1000, 8, giving a
			// centroid of 2032 / 1016 = 2.0.
			MinusMinCubeArray(columnArray);
			MinusMinCubeArray(rowArray);
			return new System.Windows.Point(ComponentCentroid(columnArray), ComponentCentroid(rowArray));
		}

		private static void MinusMinCubeArray(ulong[] array)
		{
			var min = array.Min();
			for (var i = array.GetLowerBound(0); i <= array.GetUpperBound(0); ++i) {
				array[i] -= min;
				array[i] = array[i] * array[i] * array[i];
			}
		}

		/// <summary>
		/// Returns the index-weighted mean of the array. If every entry is zero, as after
		/// MinusMinCubeArray on equal sums from a flat crop, there is no dot to locate and
		/// NoDetectableDotException is thrown.
		/// </summary>
		private static double ComponentCentroid(ulong[] array)
		{
			// The index-weighted sum is kept in a double, which a large bright dot cannot wrap.
			var nominator = 0.0;
			var denominator = 0ul;
			for (var i = array.GetLowerBound(0); i <= array.GetUpperBound(0); ++i) {
				nominator += ((uint)i * (double)array[i]);
				denominator += array[i];
			}
			if (denominator <= 0)
			{
				throw new NoDetectableDotException();
			}
			return (nominator / (double)denominator);
		}

		/// <summary>
		/// Builds a grey grid from the first byte of each pixel, marks bright cells, and returns
		/// rectangles around bright regions sorted by descending area.
		/// </summary>
		private static ICollection<Rectangle> DetectBlobs(Bitmap bitmap)
		{
			var greyArray = new byte[bitmap.Height][];
			// 'row' must be 'byte[]', because it is required by 'Marshal.Copy'
			Action<byte[], int, int, int> action = (rgbValues, line, pixelSize, y) => {
				greyArray[y] = new byte[bitmap.Width];
				for (var x = 0; x < bitmap.Width; ++x)
				{
					greyArray[y][x] = rgbValues[line + (x * pixelSize)];
				}
			};
			ActWithRowData(action, bitmap);
			byte min = 255;
			byte max = 0;
			// The first row is left out of the min/max scan, and UpdateMinMax drops two pixels at
			// each row end, although every row is still thresholded.
			foreach (var row in greyArray.Skip(1))
			{
				UpdateMinMax(ref min, ref max, row);
			}
			var blobs = new LinkedList<Rectangle>();
			// No contrast yields the whole image as one blob. This also happens when every scanned
			// row is too short, or when there is only one row.
			if (max <= min) {
				blobs.AddLast(new Rectangle(new Point(0, 0), bitmap.Size));
			} else {
				// A pixel is bright only when it is strictly above eight ninths of the way from
				// min to max: min 20 and max 200 give a threshold of 20 + 180 × 8 / 9 = 180.
				// Because max then exceeds the threshold, at least one pixel qualifies.
				var threshold = (byte)(min + ((max - min) * 8 / 9));
				var brightArray = new bool[bitmap.Height][];
				for (var y_ = 0; y_ < bitmap.Height; ++y_) {
					brightArray[y_] = new bool[bitmap.Width];
					for (var x = 0; x < bitmap.Width; ++x) {
						brightArray[y_][x] = (
							threshold < greyArray[y_][x]
						);
					}
				}
				for (var y_ = 0; y_ < bitmap.Height; ++y_) {
					for (var x = 0; x < bitmap.Width; ++x) {
						if (brightArray[y_][x]) {
							// Erasing straight after expansion keeps later scan positions inside
							// this box from starting a duplicate blob.
							var blob = ExpandBlobRect(brightArray, new Point(x, y_));
							EraseBlob(brightArray, blob);
							// Inserts before the first blob whose area is not larger. This keeps
							// the list in descending area, with a newer blob ahead of an older one
							// of equal area.
							var node = blobs.First;
							while (null != node && Area(blob) < Area(node.Value)) {
								node = node.Next;
							}
							if (null == node) {
								blobs.AddLast(blob);
							} else {
								blobs.AddBefore(node, blob);
							}
						}
					}
				}
			}
			return blobs;
		}
        }
}
