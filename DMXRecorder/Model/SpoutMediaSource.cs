using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Common.Model;
using Spout;
using TalmeZa.Model;

namespace DMXRecorder.Model
{
    /// <summary>
    /// Receives the frames of one Spout sender into an UnmanagedBitmap.
    /// </summary>
    public class SpoutMediaSource : IDisposable
    {
        private const string PATH_PREFIX = "spout://";

        /// <summary>
        /// A sender running now, as the sender list shows it.
        /// </summary>
        public class SenderInfo
        {
            public SenderInfo(string name)
            {
                Name = name;
            }

            public string Name { get; private set; }
        }

        private string m_senderName;
        private SpoutReceiver m_receiver;
        private SubsystemStatus m_status = new SubsystemStatus();
        private UnmanagedBitmap m_bitmap;
        private Size m_dimensions = Size.Empty;

        public SpoutMediaSource(string path)
        {
            m_senderName = path.StartsWith(PATH_PREFIX) ? path.Substring(PATH_PREFIX.Length) : path;
            m_receiver = new SpoutReceiver(m_senderName);
        }

        public static List<SenderInfo> Senders
        {
            get
            {
                return SpoutReceiver.GetSenderNames().Select(name => new SenderInfo(name)).ToList();
            }
        }

        public static string PathForSettings(string senderName)
        {
            return PATH_PREFIX + senderName;
        }

        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }

        /// <summary>
        /// Null before the first frame.
        /// </summary>
        public UnmanagedBitmap Bitmap
        {
            get
            {
                return m_bitmap;
            }
        }

        public Size Dimensions
        {
            get
            {
                return m_dimensions;
            }
        }

        /// <summary>
        /// Receives the sender's current frame into Bitmap, which is made anew when the sender's
        /// size changes.
        /// </summary>
        public void play()
        {
            int width, height;
            byte[] pixels = m_receiver.ReceiveImage(out width, out height);
            if (pixels == null)
            {
                throw new Exception("Spout sender not found: " + m_senderName);
            }

            // A new size swaps the bitmap under the lock that the preview takes on another thread
            // to read Dimensions and Bitmap together.
            lock (this)
            {
                if (m_bitmap == null || width != m_dimensions.Width || height != m_dimensions.Height)
                {
                    UnmanagedBitmap old = m_bitmap;
                    m_bitmap = new UnmanagedBitmap(width, height);
                    m_dimensions = new Size(width, height);
                    if (old != null)
                    {
                        old.Dispose();
                    }
                }
            }
            m_bitmap.write(pixels);
        }

        public void Dispose()
        {
            m_status.Parent = null;
            if (m_bitmap != null)
            {
                m_bitmap.Dispose();
                m_bitmap = null;
            }
        }
    }
}
