/*
 * Records frames from a Spout media source into one temporary file and later encodes that file
 * into a video. start opens capture.data in a temp folder and starts a periodic multimedia timer.
 * Each tick asks the source to play, appends the current bitmap to the file as a PNG or JPEG
 * image, and updates frame counts and a running FPS figure. stop halts the timer, closes the file
 * and raises RecordingStopped. createVideo then passes the file to VideoTranscoder with a rate
 * derived from the frame count and elapsed time. The file stream is shared between the tick
 * handler and start/stop under m_capturedImagesStreamLock.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Threading;
using TalmeZa.Model;
using LE2.Model.Media;
using Common.Model;


namespace DMXRecorder.Model
{
    public class Recorder
    {
        private SubsystemStatus m_status = new SubsystemStatus();

        private const string DATA_FILE = "capture.data";

        /// <summary>
        /// A fixed folder under the user's temp path. deleteTempFiles removes it entirely, together
        /// with the capture file.
        /// </summary>
        private string m_destDir = Path.Combine(Path.GetTempPath(),"LJ-SPOUT-REC");
        private VideoTranscoder m_transcoder = null;


        public string Codec { get; set; } = "libx264";
        /// <summary>
        /// In the tick handler, values of 1 or below save frames as PNG and anything higher as
        /// JPEG. createVideo takes its own quality argument.
        /// </summary>
        public int Quality { get; set; } = 15;
        public string Preset { get; set; } = "fast";
        public string Extension { get; set; } = "mp4";

        public bool IsRecording { get; private set; }

        private Stopwatch m_stopWatch = new Stopwatch();
        private double m_curFPS;

        public double CurrentFPS
        {
            get
            {
                return m_curFPS;
            }
        }

        private int m_desiredFPS = 44;
        private bool m_stopOnLoop = false;
        private byte[] m_firstLoopData = null;
        private bool m_differentDataDetectedInLoop = false;

        /// <summary>
        /// Calling start again while recording disposes the old source and closes the old stream.
        /// FileMode.Create then truncates capture.data, so earlier frames are lost. Any failure
        /// leaves IsRecording false and puts the exception in Status.Error.
        /// </summary>
        public void start(int desiredFps, SpoutMediaSource source)
        {
            if (m_source != null) m_source.Dispose();

            m_desiredFPS = desiredFps;
            m_source = source;
            // Links the source's status under this recorder's Status.
            m_source.Status.Parent = Status;

            m_frameCounter = 0;
            m_firstFrameForCurrentFPSElapsedMs = 0;
            m_frameCounterOneSecondAgo = m_frameCounter;

            try
            {
                if (!Directory.Exists(m_destDir))
                {
                    Directory.CreateDirectory(m_destDir);
                }

                lock (m_capturedImagesStreamLock)
                {
                    if (m_capturedImagesStream != null)
                    {
                        m_capturedImagesStream.Close();
                    }

                    m_capturedImagesStream = new FileStream(Path.Combine(m_destDir, DATA_FILE), FileMode.Create, FileAccess.Write);
                    m_firstLoopData = null;
                }

                // The period is floored, so ticks may run slightly faster than asked. For example,
                // 44 fps gives 1000/44 = 22.7, floored to 22 ms, which is about 45.5 ticks per
                // second.
                int period = (int)Math.Floor(1000.0 / desiredFps);

                // The timer is created once and reused by later starts. Only its period changes.
                if (m_timer == null)
                {
                    m_timer = new Multimedia.Timer();
                    m_timer.Resolution = 0;
                    m_timer.Mode = Multimedia.TimerMode.Periodic;
                    m_timer.Tick += M_timer_Tick;
                }

                m_lastFrameElapsedMs = 0;
                // The stopwatch is reset but not started. The first tick that writes a frame
                // starts it, so elapsed time counts from the first saved frame.
                m_stopWatch.Reset();

                m_timer.Period = period;
                m_timer.Start();

                IsRecording = true;
                Status.clear();
            }
            catch (Exception ex)
            {
                IsRecording = false;
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error starting capture", ex);
            }
        }

        private void M_timer_Tick(object sender, EventArgs e)
        {
            // After a capture error, ticks keep arriving but do nothing until the error is
            // cleared. stop clears it.
            if (!IsRecording) return;
            if (m_status.HasErrors) return;

            try
            {
                m_source.play();

                lock (m_capturedImagesStreamLock)
                {
                    FileStream stream = m_capturedImagesStream;
                    if (stream != null)
                    {
                        if (!m_stopWatch.IsRunning) m_stopWatch.Restart();
                        // The timestamp is taken before the save. m_lastFrameElapsedMs is
                        // therefore the time the last frame began, which createVideo uses as the
                        // span from the first to the last frame.
                        m_lastFrameElapsedMs = m_stopWatch.ElapsedMilliseconds;

                        // Images are appended back to back in a single file, with nothing written
                        // between them.
                        if (Quality <= 1)
                            m_source.Bitmap.Bitmap.Save(stream, ImageFormat.Png);
                        else
                            m_source.Bitmap.Bitmap.Save(stream, ImageFormat.Jpeg);

                        m_frameCounter++;
                    }
                }

                // The FPS window starts at 0 on start. Once more than 1000 ms have passed since
                // the window began, the rate is frames in the window divided by ms, times 1000.
                // For example, 46 frames in 1012 ms gives about 45.45, and the window then
                // restarts at the current frame.
                long deltaMs = m_lastFrameElapsedMs - m_firstFrameForCurrentFPSElapsedMs;
                if (deltaMs > 1000)
                {
                    long deltaFrames = m_frameCounter - m_frameCounterOneSecondAgo;
                    m_curFPS = (double)deltaFrames / deltaMs * 1000;

                    m_firstFrameForCurrentFPSElapsedMs = m_lastFrameElapsedMs;
                    m_frameCounterOneSecondAgo = m_frameCounter;
                }
            }
            catch (Exception ex)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error capturing frame", ex);
            }
        }

        public string TempVideoPath
        {
            get
            {
                // With the default extension this is capture.data.mp4 in the temp folder.
                // createVideo writes to the destFile it is given instead.
                return Path.Combine(m_destDir, DATA_FILE)+"."+Extension;
            }
        }

        public event RecordingStoppedHandler RecordingStopped;

        public void stop()
        {
            // IsRecording is cleared first so any tick that still arrives returns at once. The
            // stream is closed under the lock, so a frame being written finishes before the close.
            if (!IsRecording) return;

            IsRecording = false;
            m_timer.Stop();

            if (m_source != null)
            {
                m_source.Status.clear();
            }

            // Clearing the error here lets the next recording's ticks write again.
            Status.clearError();

            lock (m_capturedImagesStreamLock)
            {
                if (m_capturedImagesStream != null)
                {
                    m_capturedImagesStream.Close();
                    m_capturedImagesStream = null;
                }
            }

            if (RecordingStopped != null)
            {
                RecordingStopped(this);
            }
        }

        /// <summary>
        /// Every failure, including too few frames, is reported as a warning on progress instead of
        /// being thrown. progress.end runs in all cases. The frame size comes from the current
        /// source.
        /// </summary>
        public void createVideo(string destFile, string preset, int quality, WorkProgress progress)
        {
            try
            {
                // At least two frames and a nonzero span are needed for the rate below: one frame
                // gives zero intervals, and a zero span would divide by zero.
                if (m_frameCounter < 2 || m_lastFrameElapsedMs == 0)
                {
                    throw new Exception("Not enough frames recorded. Please record again, but a little bit longer.");
                }

                progress.SubTitle = "Encoding your video...";
                VideoTranscoder transcoder = new VideoTranscoder();

                // The output rate comes from the capture itself: the elapsed time runs from the
                // first frame to the last, e.g. 301 frames in 6000 ms are 300 intervals, giving
                // 50 fps, so playback runs at the real capture speed.
                double fps = (double)(m_frameCounter - 1) / m_lastFrameElapsedMs * 1000.0;

                var encodeProgress = new WorkProgress() { Parent = progress, ParentScale = 1.0 };
                int width = m_source.Dimensions.Width;
                // The height is raised to at least 2. The width is passed unchanged.
                int height = Math.Max(2, m_source.Dimensions.Height);

                transcoder.createSlideshow(Path.Combine(m_destDir, DATA_FILE), quality, fps, destFile, preset, width, height, encodeProgress);

                // When encoding is cancelled, the temp folder and capture file are kept.
                if (!progress.IsCancelled)
                {
                    deleteTempFiles();
                }
            }
            catch (Exception ex)
            {
                progress.logWarning(ex.Message);
            }
            finally
            {
                progress.end();
            }
        }

        public void deleteTempFiles()
        {
            if (Directory.Exists(m_destDir))
            {
                Directory.Delete(m_destDir, true);
            }
        }

        public bool StopOnLoop
        {
            get
            {
                return m_stopOnLoop;
            }
            set
            {
                if (value != m_stopOnLoop)
                {
                    // Turning the option on discards any stored first-loop data.
                    if (value) m_firstLoopData = null;
                    m_stopOnLoop = value;
                }
            }
        }

        /// <summary>
        /// While recording, this is the live stopwatch time. After stop, it is the time the last
        /// frame began.
        /// </summary>
        public long ElapsedMs
        {
            get
            {
                if (!IsRecording)
                {
                    return m_lastFrameElapsedMs;
                }
                return m_stopWatch.ElapsedMilliseconds;
            }
        }

        public IntPtr BitmapBuffer
        {
            get
            {
                // Returns IntPtr.Zero when the source has no bitmap yet.
                UnmanagedBitmap bmp = m_source.Bitmap;
                if (bmp == null)
                {
                    return IntPtr.Zero;
                }

                return bmp.Buffer;
            }
        }

        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }

        public delegate void RecordingStoppedHandler(Recorder r);

        /// <summary>
        /// Frames written since the last start. createVideo and the FPS window both read it.
        /// </summary>
        private long m_frameCounter = 0;
        private long m_lastFrameElapsedMs = 0;
        private long m_frameCounterOneSecondAgo = 0;
        private long m_firstFrameForCurrentFPSElapsedMs = 0;
        private SpoutMediaSource m_source;
        private FileStream m_capturedImagesStream;
        private object m_capturedImagesStreamLock = new object();
        private Multimedia.Timer m_timer;
    }
}
