// Stand-in for the FlyCapture2 camera SDK (a device SDK that cannot be had here), with only the
// members that Alignment.DuoAlign's PointGrey classes call. It reports one camera whose frames,
// 15 a second, are 640x480 and dark but for a bright round dot at each position in the scene file
// that the projector stand-in writes.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using StandIn;

namespace FlyCapture2Managed
{
    public enum InterfaceType
    {
        GigE,
        Usb
    }

    public enum PixelFormat
    {
        PixelFormatBgr
    }

    [Serializable]
    public class FC2Exception : Exception
    {
        public FC2Exception(string message) : base(message)
        {
        }
    }

    public class ManagedPGRGuid
    {
    }

    public sealed class ManagedBusManager : IDisposable
    {
        private static readonly ManagedPGRGuid theCamera = new ManagedPGRGuid();

        /// <summary>
        /// Always reports exactly one camera, whereas the SDK counts the cameras it finds on the
        /// bus.
        /// </summary>
        public uint GetNumOfCameras()
        {
            return 1;
        }

        public ManagedPGRGuid GetCameraFromIndex(uint index)
        {
            if (index != 0)
            {
                throw new FC2Exception("No camera at index " + index);
            }
            return theCamera;
        }

        public InterfaceType GetInterfaceTypeFromGuid(ManagedPGRGuid guid)
        {
            // Every camera is reported as GigE here; the SDK reports each camera's actual
            // interface.
            return InterfaceType.GigE;
        }

        public void Dispose()
        {
        }
    }

    public sealed class ManagedImage : IDisposable
    {
        public Bitmap bitmap { get; internal set; }

        /// <summary>
        /// The format is ignored and the bitmap is copied as it is, whereas the SDK converts the
        /// pixels to the requested format.
        /// </summary>
        public void Convert(PixelFormat format, ManagedImage target)
        {
            target.bitmap = (Bitmap)this.bitmap.Clone();
        }

        public void Dispose()
        {
            if (this.bitmap != null)
            {
                this.bitmap.Dispose();
            }
        }
    }

    public abstract class ManagedCameraBase : IDisposable
    {
        private const int Width = 640;
        private const int Height = 480;
        private const float DotRadius = 6;
        private static readonly TimeSpan FramePeriod = TimeSpan.FromMilliseconds(1000.0 / 15);

        private bool connected;
        private bool capturing;
        private DateTime nextFrame = DateTime.UtcNow;

        /// <summary>
        /// The camera argument is ignored and only a flag is set, whereas the SDK connects to the
        /// camera given.
        /// </summary>
        public void Connect(ManagedPGRGuid guid)
        {
            this.connected = true;
        }

        public void StartCapture()
        {
            if (!this.connected)
            {
                throw new FC2Exception("The camera is not connected");
            }
            this.capturing = true;
        }

        public void StopCapture()
        {
            this.capturing = false;
        }

        public void RetrieveBuffer(ManagedImage image)
        {
            if (!this.capturing)
            {
                throw new FC2Exception("The camera is not capturing");
            }
            var wait = this.nextFrame - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                // Frames are drawn from the scene file at a fixed 15 a second rather than read
                // from a device.
                Thread.Sleep(wait);
            }
            this.nextFrame = DateTime.UtcNow + FramePeriod;
            image.bitmap = Render();
        }

        public void Dispose()
        {
            this.capturing = false;
            this.connected = false;
        }

        private static Bitmap Render()
        {
            var pixels = new byte[Width * Height * 3];
            foreach (var dot in Scene.Read())
            {
                // Each pixel is lit by how much of it the disc covers, so the dot moves smoothly
                // below a pixel.
                for (int y = (int)(dot.Y - DotRadius - 1); y <= (int)(dot.Y + DotRadius + 1); ++y)
                {
                    for (int x = (int)(dot.X - DotRadius - 1); x <= (int)(dot.X + DotRadius + 1); ++x)
                    {
                        if (x < 0 || y < 0 || x >= Width || y >= Height)
                        {
                            continue;
                        }
                        var distance = Math.Sqrt((x - dot.X) * (x - dot.X) + (y - dot.Y) * (y - dot.Y));
                        var level = Math.Max(0.0, Math.Min(1.0, DotRadius + 0.5 - distance));
                        var value = (byte)Math.Max(pixels[(y * Width + x) * 3], (int)(255 * level));
                        pixels[(y * Width + x) * 3] = pixels[(y * Width + x) * 3 + 1] = pixels[(y * Width + x) * 3 + 2] = value;
                    }
                }
            }
            var bitmap = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            for (int y = 0; y < Height; ++y)
            {
                Marshal.Copy(pixels, y * Width * 3, data.Scan0 + y * data.Stride, Width * 3);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }

    public class ManagedCamera : ManagedCameraBase
    {
    }

    public class ManagedGigECamera : ManagedCameraBase
    {
    }
}
