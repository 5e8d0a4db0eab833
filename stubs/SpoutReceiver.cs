// Stand-in for the receiving side of Spout, the Windows system that shares GPU textures between
// programs; no registry serves it here. Its senders are the image files in the folder that the
// environment variable SPOUT_SENDERS names, each named after its file; receiving reads the file
// again each time, so a changed file is a new frame.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Spout
{
    public class SpoutReceiver
    {
        private static readonly string[] IMAGE_EXTENSIONS = { ".bmp", ".gif", ".jpeg", ".jpg", ".png" };

        private string m_senderName;

        public SpoutReceiver(string senderName)
        {
            m_senderName = senderName;
        }

        /// <summary>
        /// The senders running now; none without the folder or its images.
        /// </summary>
        public static string[] GetSenderNames()
        {
            return senderFiles().Select(Path.GetFileNameWithoutExtension).ToArray();
        }

        /// <summary>
        /// The sender's current frame as BGR rows of width * 3 bytes, or null when the sender is
        /// gone.
        /// </summary>
        public byte[] ReceiveImage(out int width, out int height)
        {
            width = height = 0;
            string file = senderFiles().FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == m_senderName);
            if (file == null)
            {
                return null;
            }
            using (var stream = new MemoryStream(File.ReadAllBytes(file)))
            using (var image = Image.FromStream(stream))
            using (var frame = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(frame))
                {
                    g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
                }
                width = frame.Width;
                height = frame.Height;
                int rowBytes = width * 3;
                var pixels = new byte[rowBytes * height];
                BitmapData data = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    for (int y = 0; y < height; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * rowBytes, rowBytes);
                    }
                }
                finally
                {
                    frame.UnlockBits(data);
                }
                return pixels;
            }
        }

        private static string[] senderFiles()
        {
            string dir = Environment.GetEnvironmentVariable("SPOUT_SENDERS");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return new string[0];
            }
            return Directory.GetFiles(dir)
                .Where(f => IMAGE_EXTENSIONS.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToArray();
        }
    }
}
