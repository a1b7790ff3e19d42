/*
 * Clones a bitmap by creating a blank one of the same size and pixel format and copying the raw
 * locked pixel bytes across. The clone is disposed if the copy fails.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Alignment
{
	public static class Image // static class because not intended to be subclassed outside of this library
	{
		public static Bitmap Clone(Bitmap from)
		{
			if (from == null) {
				throw new ArgumentNullException("from");
			}
			var clone = new Bitmap(from.Width, from.Height, from.PixelFormat);
			try {
				Copy(from, clone);
				return clone;
			} catch {
				clone.Dispose();
				throw;
			}
		}

		private static void Copy(Bitmap from, Bitmap to) {
			var rect = new Rectangle(new Point(0, 0), from.Size);
			var fromData = from.LockBits(rect, ImageLockMode.ReadWrite, from.PixelFormat);
			try {
				var toData = to.LockBits(rect, ImageLockMode.ReadWrite, to.PixelFormat);
				try {
					// One byte count taken from the source is used for both buffers, which relies
					// on the target having the same size and pixel format, as Clone ensures.
					var length = fromData.Stride * fromData.Height;
					var bytes = new byte[length];
					Marshal.Copy(fromData.Scan0, bytes, 0, length);
					Marshal.Copy(bytes, 0, toData.Scan0, length);
				} finally {
					to.UnlockBits(toData);
				}
			} finally {
				from.UnlockBits(fromData);
			}
		}
	}
}
