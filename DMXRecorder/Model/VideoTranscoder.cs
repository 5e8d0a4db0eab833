using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TalmeZa.Model;

namespace LE2.Model.Media
{
    /// <summary>
    /// Encodes a file of back-to-back JPEG or PNG images into a video with ffmpeg, found on the
    /// PATH. The container follows the destination's extension.
    /// </summary>
    public class VideoTranscoder
    {
        private const string FFMPEG = "ffmpeg";
        private static readonly byte[] PNG_SIGNATURE = { 0x89, 0x50, 0x4E, 0x47 };

        /// <summary>
        /// Feeds dataFile to ffmpeg, reporting the share fed so far in progress. A cancelled
        /// progress stops ffmpeg; a failed ffmpeg throws with its error text.
        /// </summary>
        public void createSlideshow(string dataFile, int quality, double fps, string destFile, string preset, int width, int height, WorkProgress progress)
        {
            // libx264 needs even sizes.
            string args = string.Format(CultureInfo.InvariantCulture,
                "-y -nostdin -loglevel error -f image2pipe -c:v {0} -framerate {1} -i pipe:0 -c:v libx264 -preset {2} -crf {3} -vf scale={4}:{5} -pix_fmt yuv420p \"{6}\"",
                isPng(dataFile) ? "png" : "mjpeg", fps, preset, quality, Math.Max(2, width & ~1), Math.Max(2, height & ~1), destFile);

            var errors = new StringBuilder();
            using (var ffmpeg = new Process())
            {
                ffmpeg.StartInfo = new ProcessStartInfo(FFMPEG, args)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                ffmpeg.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        lock (errors)
                        {
                            errors.AppendLine(e.Data);
                        }
                    }
                };
                ffmpeg.Start();
                ffmpeg.BeginErrorReadLine();

                try
                {
                    using (var input = File.OpenRead(dataFile))
                    {
                        var buffer = new byte[64 * 1024];
                        int read;
                        while (!progress.IsCancelled && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ffmpeg.StandardInput.BaseStream.Write(buffer, 0, read);
                            progress.Progress = (double)input.Position / input.Length;
                        }
                    }
                    ffmpeg.StandardInput.Close();
                }
                catch (IOException)
                {
                    // ffmpeg closed its input: its exit code and error text tell why.
                }

                while (!ffmpeg.WaitForExit(100))
                {
                    if (progress.IsCancelled)
                    {
                        try
                        {
                            ffmpeg.Kill();
                        }
                        catch (InvalidOperationException)
                        {
                            // ffmpeg ended by itself since the wait: the cancel still ends quietly.
                        }
                        break;
                    }
                }
                ffmpeg.WaitForExit();

                if (progress.IsCancelled)
                {
                    return;
                }
                if (ffmpeg.ExitCode != 0)
                {
                    lock (errors)
                    {
                        throw new Exception("ffmpeg failed: " + errors.ToString().Trim());
                    }
                }
                progress.Progress = 1.0;
            }
        }

        private static bool isPng(string dataFile)
        {
            var head = new byte[PNG_SIGNATURE.Length];
            using (var input = File.OpenRead(dataFile))
            {
                return input.Read(head, 0, head.Length) == head.Length && head.SequenceEqual(PNG_SIGNATURE);
            }
        }
    }
}
