/*
 * Records the image-file sender that SpoutReceiver finds through SPOUT_SENDERS, using Recorder and
 * SpoutMediaSource. ffprobe and ffmpeg, which must be on PATH, then inspect the capture file and
 * the videos made from it. The constructor writes a 65 by 49 single-colour PNG and points
 * SPOUT_SENDERS at its folder, making "colour" the only sender. Dispose stops the recorder and
 * deletes its temp files. All tests share the fixed capture path, which is one reason the assembly
 * disables parallel test runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using DMXRecorder.Model;
using LE2.Model.Media;
using TalmeZa.Model;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Records a sender of the Spout stand-in: an image file in a temp SPOUT_SENDERS folder.
    /// </summary>
    public class RecorderTests : IDisposable
    {
        /// <summary>
        /// The capture file the recorder writes. Encoding deletes it on success; deleteTempFiles
        /// removes its whole folder.
        /// </summary>
        private static readonly string CAPTURE = Path.Combine(Path.GetTempPath(), "LJ-SPOUT-REC", "capture.data");
        private static readonly Color COLOUR = Color.FromArgb(200, 40, 90);

        private TempDataDirectory m_dir = new TempDataDirectory();
        private string m_senderFile;
        private Recorder m_recorder = new Recorder();

        public RecorderTests()
        {
            m_senderFile = Path.Combine(m_dir.Path, "colour.png");
            // Both sizes are odd, and the videos are expected at 64 by 48, so each dimension is
            // cut down to the even number below.
            using (var image = new Bitmap(65, 49, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(image))
                {
                    g.Clear(COLOUR);
                }
                image.Save(m_senderFile, ImageFormat.Png);
            }
            // SpoutReceiver reads this variable on every call, so setting it after the file is
            // written is enough.
            Environment.SetEnvironmentVariable("SPOUT_SENDERS", m_dir.Path);
        }

        public void Dispose()
        {
            m_recorder.stop();
            m_recorder.deleteTempFiles();
            m_dir.Dispose();
        }

        /// <summary>
        /// Records the sender for about the given time, as MainWindow's Record and Stop do.
        /// </summary>
        private void record(int ms)
        {
            var sender = Assert.Single(SpoutMediaSource.Senders);
            m_recorder.start(25, new SpoutMediaSource(SpoutMediaSource.PathForSettings(sender.Name)));
            Thread.Sleep(ms);
            m_recorder.stop();
            // Passes the status text as the failure message, so a failed run shows the recorder's
            // error chain.
            Assert.False(m_recorder.Status.HasErrors, m_recorder.Status.ToString(" > "));
        }

        /// <summary>
        /// What the program writes to its standard output; it must succeed.
        /// </summary>
        private static byte[] run(string program, string args)
        {
            var info = new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                var output = new MemoryStream();
                // Reads all output before waiting; waiting first could block the child once the
                // pipe buffer fills.
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output.ToArray();
            }
        }

        private static string runForText(string program, string args)
        {
            return Encoding.ASCII.GetString(run(program, args)).Trim();
        }

        private static int captureFrames(string format)
        {
            // Counts frames by decoding the capture as a stream of concatenated images. The caller
            // names the format: jpeg_pipe for the default quality, png_pipe for quality 0.
            return int.Parse(runForText("ffprobe", "-v error -f " + format + " -count_frames -show_entries stream=nb_read_frames -of csv=p=0 \"" + CAPTURE + "\""));
        }

        /// <summary>
        /// Width, height and frame count of the video's first stream.
        /// </summary>
        private static string probeVideo(string file)
        {
            return runForText("ffprobe", "-v error -count_frames -select_streams v:0 -show_entries stream=width,height,nb_read_frames -of csv=p=0 \"" + file + "\"");
        }

        [Fact]
        public void RecordsASenderAndSavesTheTakeAsAVideo()
        {
            record(1000);
            int frames = captureFrames("jpeg_pipe");
            // About one second of recording must yield more than two frames.
            Assert.True(frames > 2, "frames: " + frames);

            string video = Path.Combine(m_dir.Path, "take.mp4");
            var progress = new WorkProgress();
            m_recorder.createVideo(video, "ultrafast", 20, progress);

            Assert.Empty(progress.Warnings);
            Assert.True(progress.IsEnded);
            Assert.Equal(1.0, progress.Progress);
            // The video holds exactly as many frames as the capture, so none were dropped or
            // repeated.
            Assert.Equal("64,48," + frames, probeVideo(video));
            // A successful encode removes the capture.
            Assert.False(File.Exists(CAPTURE));

            byte[] pixels = run("ffmpeg", "-v error -i \"" + video + "\" -frames:v 1 -f rawvideo -pix_fmt rgb24 -");
            // Offset of pixel (32, 24), near the centre of a 64 by 48 rgb24 frame: (24 * 64 + 32)
            // * 3 = 4704. Each channel may drift by 8 after lossy encoding.
            int middle = (24 * 64 + 32) * 3;
            Assert.InRange(pixels[middle], COLOUR.R - 8, COLOUR.R + 8);
            Assert.InRange(pixels[middle + 1], COLOUR.G - 8, COLOUR.G + 8);
            Assert.InRange(pixels[middle + 2], COLOUR.B - 8, COLOUR.B + 8);
        }

        [Fact]
        public void LosslessTakeIsEncodedIntoEveryOfferedContainer()
        {
            // Quality 0 switches the capture to PNG frames, which is why png_pipe counts them
            // below.
            m_recorder.Quality = 0;
            record(500);
            int frames = captureFrames("png_pipe");

            foreach (string extension in new[] { "avi", "mov", "wmv" })
            {
                string video = Path.Combine(m_dir.Path, "take." + extension);
                new VideoTranscoder().createSlideshow(CAPTURE, 0, 25, video, "ultrafast", 65, 49, new WorkProgress());
                Assert.Equal("64,48," + frames, probeVideo(video));
            }
        }

        [Fact]
        public void TooShortTakeEndsTheProgressWithAWarning()
        {
            string video = Path.Combine(m_dir.Path, "take.mp4");
            var progress = new WorkProgress();

            // Nothing was recorded, so the progress ends with a single warning and no video file
            // is made.
            m_recorder.createVideo(video, "ultrafast", 20, progress);

            Assert.True(progress.IsEnded);
            Assert.StartsWith("Not enough frames recorded", Assert.Single(progress.Warnings));
            Assert.False(File.Exists(video));
        }

        [Fact]
        public void FailedOrCancelledEncodingKeepsTheTake()
        {
            record(500);

            var failed = new WorkProgress();
            // An unknown preset makes ffmpeg fail; the warning carries its message, and the
            // capture stays for another try.
            m_recorder.createVideo(Path.Combine(m_dir.Path, "take.mp4"), "no-such-preset", 20, failed);
            Assert.StartsWith("ffmpeg failed: ", Assert.Single(failed.Warnings));
            Assert.True(failed.IsEnded);
            Assert.True(File.Exists(CAPTURE));

            var cancelled = new WorkProgress();
            // Cancelling before the call ends the work without warnings and again keeps the
            // capture.
            cancelled.cancel();
            m_recorder.createVideo(Path.Combine(m_dir.Path, "take.mp4"), "ultrafast", 20, cancelled);
            Assert.Empty(cancelled.Warnings);
            Assert.True(cancelled.IsEnded);
            Assert.True(File.Exists(CAPTURE));
        }

        [Fact]
        public void SenderGoingAwayPutsAnErrorInTheParentStatus()
        {
            var window = new SubsystemStatus();
            // Errors in the recorder's status should then show up in this parent's status.
            m_recorder.Status.Parent = window;
            var sender = Assert.Single(SpoutMediaSource.Senders);
            m_recorder.start(25, new SpoutMediaSource(SpoutMediaSource.PathForSettings(sender.Name)));
            // Lets capture get going before the sender disappears.
            Thread.Sleep(200);

            // Without the file, the next receive finds no sender.
            File.Delete(m_senderFile);
            var clock = Stopwatch.StartNew();
            // Capture runs on its own thread, so the test polls for up to five seconds.
            while (!window.HasErrors && clock.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
            }

            Assert.True(window.HasErrors);
            // The title and detail of the error are joined by the separator passed to ToString.
            Assert.Equal("Error capturing frame > Spout sender not found: colour", window.ToString(" > "));
            Assert.Empty(SpoutMediaSource.Senders);
        }

        [Fact]
        public void DiscardDeletesTheTake()
        {
            record(500);
            Assert.True(File.Exists(CAPTURE));

            m_recorder.deleteTempFiles();

            // The whole capture folder is removed, not only the file.
            Assert.False(Directory.Exists(Path.GetDirectoryName(CAPTURE)));
        }
    }
}
