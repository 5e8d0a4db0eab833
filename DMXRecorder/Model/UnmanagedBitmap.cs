using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Common.Model
{
    /// <summary>
    /// A 24 bpp frame in unmanaged memory (Buffer, rows padded to a multiple of 4 bytes) and as a
    /// Bitmap. The Bitmap holds its own copy: libgdiplus, under Mono, misreads a 24 bpp Bitmap
    /// built over caller memory.
    /// </summary>
    public class UnmanagedBitmap : IDisposable
    {
        private IntPtr m_buffer;
        private Bitmap m_bitmap;
        private int m_stride;

        public UnmanagedBitmap(int width, int height)
        {
            m_stride = (width * 3 + 3) / 4 * 4;
            m_buffer = Marshal.AllocHGlobal(m_stride * height);
            m_bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        }

        public Bitmap Bitmap
        {
            get
            {
                return m_bitmap;
            }
        }

        public IntPtr Buffer
        {
            get
            {
                return m_buffer;
            }
        }

        /// <summary>
        /// Takes a frame given as BGR rows of width * 3 bytes.
        /// </summary>
        public void write(byte[] pixels)
        {
            int width = m_bitmap.Width;
            int height = m_bitmap.Height;
            int rowBytes = width * 3;
            BitmapData data = m_bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(pixels, y * rowBytes, m_buffer + y * m_stride, rowBytes);
                    Marshal.Copy(pixels, y * rowBytes, data.Scan0 + y * data.Stride, rowBytes);
                }
            }
            finally
            {
                m_bitmap.UnlockBits(data);
            }
        }

        public void Dispose()
        {
            if (m_bitmap != null)
            {
                m_bitmap.Dispose();
                m_bitmap = null;
                Marshal.FreeHGlobal(m_buffer);
                m_buffer = IntPtr.Zero;
            }
        }
    }
}
