/*
 * Records a chosen Spout sender through the recorder model, showing a live preview, elapsed time
 * and frame rate, then saves the capture to a video file or discards it. The constructor wires the
 * recorder, licence manager and two dispatcher timers. The 100 ms status timer runs except during
 * a save or discard and enforces the trial limit. The 66 ms preview timer starts only after a
 * successful recording start and stops only in stopRefresh. start, stop and prepareForNewRecord
 * move the buttons and panels between idle, recording and stopped layouts. The recorder's stop
 * event is queued back to the UI thread, so the trial cut-off ends in the same stopped layout as a
 * Stop click.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bitmap = System.Drawing.Bitmap;
using BitmapData = System.Drawing.Imaging.BitmapData;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using TalmeZa.Globals;
using TalmeZa.Model;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using DMXRecorder.View;
using TalmeZa.Model.Licence;
using DMXRecorder.Model;
using DMXRecorder.Properties;
using System.Windows.Threading;

namespace DMXRecorder
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Replaced on every start; the preview tick locks on this object while it reads the frame
        /// size and buffer.
        /// </summary>
        private SpoutMediaSource m_source;
        /// <summary>
        /// Together these drive MainWindow_Closing and AskToClose; the waiting flag keeps repeated
        /// close requests from stacking a second confirmation dialog.
        /// </summary>
        private bool m_isClosingConfirmed;
        private bool m_isWaitingForAskToClose;
        /// <summary>
        /// Starts true, so the trial limit applies until the LicenceChange handler sees a licence
        /// that is not the demo type.
        /// </summary>
        private bool m_isTrial = true;
        /// <summary>
        /// 30000 ms is 30 seconds; it is checked on each 100 ms status tick, so a trial capture can
        /// overrun by up to about one tick.
        /// </summary>
        private const int TRIAL_LIMIT_MS = 30000;
        /// <summary>
        /// Created on the first save and then reused, so later saves reopen with the previous file
        /// name and filter.
        /// </summary>
        private SaveFileDialog m_saveDlg;
        /// <summary>
        /// Root status for the window; the recorder's status is attached under it, and the status
        /// tick shows its errors.
        /// </summary>
        private SubsystemStatus m_status = new SubsystemStatus();
        private SystemInfo m_systemInfo;
        private LicenceManager m_licenceManager;

        /// <summary>
        /// Status timer, every 100 ms; it updates time and fps, applies the trial limit and
        /// refreshes the error box.
        /// </summary>
        private DispatcherTimer m_timer = new DispatcherTimer(DispatcherPriority.Render);
        private DispatcherTimer m_previewTimer = new DispatcherTimer(DispatcherPriority.Render);

        
        private DMXRecorder.Model.Recorder m_recorder;
        private NetworkAdapterManager m_networkManager;
        /// <summary>
        /// Sized to the source frame; rebuilt when the size changes or when preview.Source has been
        /// swapped for the placeholder.
        /// </summary>
        private MyWriteableBitmap m_previewBitmap;
        
        public MainWindow()
        {
            // Any start-up failure is shown as a formatted exception, and Close then goes through
            // MainWindow_Closing like any other close request.
            try
            {
                InitializeComponent();

                Width = MinWidth;
                Height = MinHeight;
                // Appends the four-part assembly version, for example " (v.1.2.0.0)".
                Title += " (v." + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")";

                m_networkManager = new NetworkAdapterManager();
                m_networkManager.scanForAdapters();

                m_recorder = new DMXRecorder.Model.Recorder();
                // Making the recorder's status a child of m_status lets the status tick report
                // recorder problems through m_status.HasErrors.
                m_recorder.Status.Parent = m_status;
                // The handler re-queues onto the dispatcher, so it does not matter which thread
                // raises this event.
                m_recorder.RecordingStopped += M_recorder_RecordingStopped;

                // Blank 100x100 placeholder until the first preview frame; prepareForNewRecord
                // puts the same kind of placeholder back.
                preview.Source = new WriteableBitmap(100, 100, 96, 96, PixelFormats.Bgr24, null);

                // Defaults
                fpsBox.Value = 25;
                // The names are x264 speed presets and are passed unchanged to createVideo; index
                // 2 selects "slow".
                savePresetBox.ItemsSource = new string[] { "ultrafast", "fast", "slow", "veryslow" };
                savePresetBox.SelectedIndex = 2;
                // Idle layout: only the start button (when a sender is selected) and the settings
                // are shown.
                stopBtn.Visibility = discardBtn.Visibility = saveBtn.Visibility = Visibility.Collapsed;
                elapsedTime.Visibility = fps.Visibility = Visibility.Collapsed;

                // Bind events
                spoutSourcesBox.SelectionChanged += SpoutSourcesBox_SelectionChanged;
                startBtn.Click += StartBtn_Click;
                stopBtn.Click += StopBtn_Click;
                saveBtn.Click += SaveBtn_Click;
                discardBtn.Click += DiscardBtn_Click;
                fpsBox.ValueChanged += FpsBox_ValueChanged;
                refreshSourcesBtn.Click += RefreshSourcesBtn_Click;
                buyButton.Click += BuyButton_Click;
                importButton.Click += ImportButton_Click;

                // Go go go
                populateSources();

                m_systemInfo = new SystemInfo();
                m_licenceManager = new LicenceManager(m_systemInfo, false);
                m_licenceManager.LicenceChange += M_licenceManager_LicenceChange;
                m_licenceManager.load();
                // The same hardware ID is appended to the purchase page address in openBuyLicense.
                hardwareIDBox.Text = m_licenceManager.SystemInfo.UniqueID2;

                Closing += new CancelEventHandler(MainWindow_Closing);

                m_timer.Interval = TimeSpan.FromMilliseconds(100);
                m_timer.Tick += M_timer_Tick;

                m_previewTimer.Interval = TimeSpan.FromMilliseconds(66); // ~15fps preview
                m_previewTimer.Tick += M_previewTimer_Tick;

                // Only the status timer starts here; the preview timer waits for a successful
                // recording start.
                startRefresh();

            }
            catch (Exception e)
            {
                MessageBox.Show(this, SubsystemStatus.formatException(e, " > "), "Start-up Error");
                Close();
            }
        }

        /// <summary>
        /// Start is offered only while a sender is selected; populateSources also calls this
        /// directly with null arguments, which are not used.
        /// </summary>
        private void SpoutSourcesBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (spoutSourcesBox.SelectedItem != null)
            {
                startBtn.Visibility = Visibility.Visible;
            }
            else
            {
                startBtn.Visibility = Visibility.Collapsed;
            }
        }

        private void RefreshSourcesBtn_Click(object sender, RoutedEventArgs e)
        {
            populateSources();
        }

        private void startRefresh()
        {
            m_timer.Start();
        }

        /// <summary>
        /// stopRefresh stops both timers, but startRefresh restarts only the status timer, so after
        /// a save or discard the preview stays off until the next start.
        /// </summary>
        private void stopRefresh()
        {
            m_timer.Stop();
            m_previewTimer.Stop();
        }

        private void M_recorder_RecordingStopped(Model.Recorder r)
        {
            // BeginInvoke queues stop onto the window's dispatcher, so the controls are updated on
            // the UI thread without blocking the thread that raised the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                stop();
            }));
        }

        /// <summary>
        /// Rebuilds the list from the current Spout senders, selects the first, and shows the "no
        /// sources" message only when the list is empty.
        /// </summary>
        private void populateSources()
        {
            spoutSourcesBox.Items.Clear();
            foreach (var item in SpoutMediaSource.Senders)
            {
                spoutSourcesBox.Items.Add(item);
            }

            spoutSourcesBox.SelectedIndex = 0;
            // Called directly so the start button matches the new selection right away.
            SpoutSourcesBox_SelectionChanged(null, null);
            noSourcesBox.Visibility = spoutSourcesBox.Items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void FpsBox_ValueChanged(View.NumericEntryControl control)
        {
        }

        private void start()
        {
            // The settings path is derived from the selected sender's name, and a new source is
            // built from it for this recording.
            var path = SpoutMediaSource.PathForSettings(
                (spoutSourcesBox.SelectedItem as SpoutMediaSource.SenderInfo).Name
            );
            m_source = new SpoutMediaSource(path);
            settingsContainer.IsEnabled = false;


            spoutConfigContainer.Visibility = Visibility.Collapsed;
            elapsedTime.Visibility = fps.Visibility = Visibility.Visible;
            stopBtn.Visibility = Visibility.Visible;
            startBtn.Visibility = Visibility.Collapsed;



            try
            {
                // Quality is the list index times ten: index 3 gives 30. SaveBtn_Click derives it
                // the same way.
                m_recorder.Quality = qualityBox.SelectedIndex * 10;
                m_recorder.Codec = "libx264";

                m_recorder.start((int)fpsBox.Value, m_source);
                // The preview timer starts only after the recorder start has returned without
                // throwing.
                m_previewTimer.Start();
            }
            catch (Exception e)
            {
                MessageBox.Show(this, SubsystemStatus.formatException(e, " > "), "Recording Error");
                // Stop is hidden explicitly because prepareForNewRecord shows start but never
                // touches stop.
                stopBtn.Visibility = Visibility.Collapsed;
                prepareForNewRecord();
            }
        }

        /// <summary>
        /// Elapsed time and fps stay visible with their final values until prepareForNewRecord
        /// hides them.
        /// </summary>
        private void stop()
        {
            m_recorder.stop();

            // Save and discard replace stop; start stays hidden until the recording is saved or
            // discarded.
            saveBtn.Visibility = discardBtn.Visibility = Visibility.Visible;
            stopBtn.Visibility = Visibility.Collapsed;
        }

        private void prepareForNewRecord()
        {
            elapsedTime.Visibility = fps.Visibility = Visibility.Collapsed;
            settingsContainer.IsEnabled = true;

            spoutConfigContainer.Visibility = Visibility.Visible;
            startBtn.Visibility = Visibility.Visible;

            saveBtn.Visibility = discardBtn.Visibility = Visibility.Collapsed;

            // Swapping in a new placeholder makes the next preview tick build a fresh
            // MyWriteableBitmap, because preview.Source no longer matches it.
            preview.Source = new WriteableBitmap(100, 100, 96, 96, PixelFormats.Bgr24, null);
        }

        #region -- Closing
        /// <summary>
        /// The first close request is cancelled and a confirmation is shown; requests made while
        /// it is open are cancelled too. AskToClose sets m_isClosingConfirmed before calling Close
        /// again, so that second request passes.
        /// </summary>
        void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (m_isClosingConfirmed)
            {
                //Accept closing already!
                return;
            }

            //Let's ask for confirmation
            if (!m_isWaitingForAskToClose) AskToClose();

            //Cancel closing for now
            e.Cancel = true;
        }

        /// <summary>
        /// async void, so MainWindow_Closing returns and cancels the close before the user has
        /// answered.
        /// </summary>
        private async void AskToClose()
        {
            m_isWaitingForAskToClose = true;

            var doExit = await this.showConfirmMessage("Exit", "Do you really want to get out?", "Exit");

            m_isWaitingForAskToClose = false;

            if (!doExit)
            {
                return;
            }

            m_isClosingConfirmed = true;
            this.Close();
        }
        #endregion

        /// <summary>
        /// Timers pause while files are deleted; the layout returns to idle only if deletion
        /// succeeded, otherwise save and discard stay available.
        /// </summary>
        private async void DiscardBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!await this.showConfirmMessage("Discard", "Delete the current recording?", "Delete"))
            {
                return;
            }

            stopRefresh();

            if (deleteTempFiles())
            {
                prepareForNewRecord();
            }

            startRefresh();
        }

        /// <summary>
        /// Turns any exception into a message box and false, so the caller decides whether to reset
        /// the layout.
        /// </summary>
        private bool deleteTempFiles()
        {
            try
            {
                m_recorder.deleteTempFiles();

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, SubsystemStatus.formatException(ex, " > "), "Error removing temp files");

                return false;
            }
        }

        private void StopBtn_Click(object sender, RoutedEventArgs e)
        {
            stop();
        }

        /// <summary>
        /// Asks for a target file, encodes on a worker thread while the modal progress form holds
        /// the UI thread, then reports warnings and resets only after a clean, uncancelled save.
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!(e.Source is Button))
            {
                #region -- Most likely called from SaveFileDialog event, ignore this, do not break the world
                #endregion

                return;
            }

            if (m_saveDlg == null)
            {
                m_saveDlg = new SaveFileDialog();
                m_saveDlg.AddExtension = true;
                m_saveDlg.DefaultExt = ".mp4";
                m_saveDlg.Filter = "AVI (*.avi)|*.avi|MOV (*.mov)|*.mov|MP4 (*.mp4)|*.mp4|WMV (*.wmv)|*.wmv";
                m_saveDlg.FilterIndex = 3;
                m_saveDlg.Title = "Save your DMX capture";
            }
            // ShowDialog returns a nullable bool; a cancelled dialog gives false and nothing is
            // saved.
            if (!m_saveDlg.ShowDialog(this).Value)
            {
                return;
            }

            var preset = savePresetBox.SelectedItem as string;
            var quality = qualityBox.SelectedIndex * 10;

            stopRefresh();

            var progress = new WorkProgress();
            progress.Title = "Meticulously crafting your precious video. Please go take a coffee.";

            var progressForm = new WorkProgressForm(progress);
            // The task is not awaited; this method waits on the modal progress form below, which
            // shares the progress object with createVideo.
            Task.Run(() =>
            {
                m_recorder.createVideo(m_saveDlg.FileName, preset, quality, progress);
            });

            progressForm.ShowDialog();

            if (progress.Warnings.Count > 0)
            {
                var warningsWindow = new WarningsWindow("Saving Error", progress.Warnings);
                warningsWindow.ShowDialog();
            }

            // After warnings or a cancel, save and discard stay visible so the user can retry or
            // throw the recording away.
            if (!progress.IsCancelled && progress.Warnings.Count == 0)
            {
                prepareForNewRecord();
            }

            // Only the status timer resumes; the preview timer stays stopped.
            startRefresh();
        }

        private void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            start();
        }

        private void M_timer_Tick(object sender, EventArgs e)
        {
            elapsedTime.Text = ViewConstants.formatTimeHoursMinutesSeconds(m_recorder.ElapsedMs);
            // Math.Round rounds to the nearest whole number, so 29.6 shows as "30fps (recorded)".
            fps.Text = Math.Round(m_recorder.CurrentFPS) + "fps (recorded)";

            // The recorder's stop event brings the window to its stopped state.
            if (m_isTrial && m_recorder.IsRecording && m_recorder.ElapsedMs >= TRIAL_LIMIT_MS)
            {
                m_recorder.stop();
            }

            if (m_status.HasErrors)
            {
                errorBox.Visibility = Visibility.Visible;
                // The full status text is rewritten on every tick while any error exists.
                errorBox.Text = m_status.ToString(" > ");
            }
            else
            {
                // Hides the box only when it is not already collapsed, so quiet ticks leave it
                // alone.
                if(errorBox.Visibility != Visibility.Collapsed)
                {
                    errorBox.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void M_previewTimer_Tick(object sender, EventArgs e)
        {
            if(m_recorder.IsRecording)
            {
                // No frame buffer yet, so there is nothing to show on this tick.
                if (m_recorder.BitmapBuffer == IntPtr.Zero)
                {
                    return;
                }

                // Copied to a local so the null check, the lock and the reads all use the same
                // object even if start replaces m_source.
                var source = m_source;
                if (source == null)
                {
                    return;
                }

                // The capture thread swaps the frame buffer under the same lock when the sender
                // changes size, so the size and the buffer read here belong together.
                lock (source)
                {
                    if (source.Dimensions.Width <= 0)
                    {
                        return;
                    }

                    // Rebuilt when there is no bitmap yet, when the sender's size differs, or when
                    // preview.Source was replaced by the placeholder.
                    if (m_previewBitmap == null || (source.Dimensions.Width != m_previewBitmap.Width || source.Dimensions.Height != m_previewBitmap.Height || preview.Source != m_previewBitmap.Bitmap))
                    {
                        m_previewBitmap = new MyWriteableBitmap(m_source.Dimensions.Width, m_source.Dimensions.Height, PixelFormats.Bgr24);
                        preview.Source = m_previewBitmap.Bitmap;
                    }

                    // The buffer pointer is read again inside the lock so it matches the
                    // dimensions just checked.
                    var pt = m_recorder.BitmapBuffer;
                    if (pt != IntPtr.Zero)
                    {
                        // Copies stride times height bytes; for a 1920x1080 Bgr24 frame that is
                        // 5760-byte rows times 1080, or 6220800 bytes.
                        Marshal.Copy(pt, m_previewBitmap.Data, 0, m_previewBitmap.Data.Length);
                    }
                }

                // Runs after the lock is released because the frame has already been copied into
                // the bitmap's own managed array.
                m_previewBitmap?.commit();
            }
        }

        #region -- Dialogs

        /// <summary>
        /// Returns true only for the affirmative button; the negative button gives false.
        /// </summary>
        public async Task<bool> showConfirmMessage(string title, string question, string okText)
        {
            var mySettings = new MetroDialogSettings()
            {
                AffirmativeButtonText = okText, //Replace OK Button
                DefaultButtonFocus = MessageDialogResult.Affirmative //OK Button will be in focus as default
            };

            var result = await DialogManager.ShowMessageAsync(this,
                title,
                question,
                MessageDialogStyle.AffirmativeAndNegative,
                mySettings);

            return result == MessageDialogResult.Affirmative;
        }

        public async Task<bool?> showConfirmMessageWithCancel(string title, string question, string okText, string noText)
        {
            var mySettings = new MetroDialogSettings()
            {
                AffirmativeButtonText = okText, //Replace OK Button
                NegativeButtonText = noText, //Add No Button
                FirstAuxiliaryButtonText = "Cancel", //Add Cancel Button
                DefaultButtonFocus = MessageDialogResult.Affirmative //OK Button will be in focus as default
            };

            var result = await DialogManager.ShowMessageAsync(this,
                title,
                question,
                MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary,
                mySettings);

            // Three-way answer: null for Cancel, true for the OK text and false for the No text.
            return result == MessageDialogResult.FirstAuxiliary ? (bool?)null : result == MessageDialogResult.Affirmative;
        }

        #endregion


        #region -- License methods

        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "License file (*.xml)|*.xml";
            if (!dlg.ShowDialog().Value)
            {
                return;
            }

            try
            {
                // A failed import only shows the error; m_isTrial changes only through the
                // LicenceChange handler.
                m_licenceManager.importFile(dlg.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, SubsystemStatus.formatException(ex, " > "), "Error loading the license file");
            }
        }

        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            openBuyLicense();
        }

        public void openWebLink(string url)
        {
            try
            {
                // Passing a URL to Process.Start opens it in the default browser; any failure
                // shows the same connection message.
                Process.Start(url);
            }
            catch (Exception)
            {
                MessageBox.Show(this, "Oops! Can't show you the webpage. Do you have a working internet connection?", "Unable to open webpage");
            }
        }

        public void openBuyLicense()
        {
            try
            {
                // The hardware ID is added as a query parameter so the purchase page receives this
                // machine's ID.
                var url = "http://www.jalromex.example/recorder/paypal/index?hardwareID=" + m_licenceManager.SystemInfo.UniqueID2;
                openWebLink(url);
            }
            catch (Exception)
            {
                MessageBox.Show(this, "Oops! Can't show you the webpage. Do you have a working internet connection?", "Unable to open the license page");
            }
        }

        private void M_licenceManager_LicenceChange(Licence licence)
        {
            // No licence at all counts as a trial, and so does the demo licence.
            m_isTrial = m_licenceManager.Licence == null || m_licenceManager.Licence.Type == Licence.LicenceType.demo;
        }

        #endregion
    }


    /// <summary>
    /// Make my life easier
    /// </summary>
    public class MyWriteableBitmap
    {
        private Int32Rect m_rect;
        private int m_stride;
        private byte[] m_data;
        private WriteableBitmap m_bitmap;

        /// <summary>
        /// The managed buffer is BackBufferStride times height bytes, so rows keep the bitmap's
        /// padding: a 101-pixel Bgr24 row is 303 bytes, padded to 304.
        /// </summary>
        public MyWriteableBitmap(int width, int height, PixelFormat format)
        {
            m_bitmap = new WriteableBitmap(width, height, 96, 96, format, null);
            m_stride = m_bitmap.BackBufferStride;

            var numberOfBytes = m_stride * m_bitmap.PixelHeight;

            m_data = new byte[numberOfBytes];
            m_rect = new Int32Rect(0, 0, width, height);
        }

        public int Width { get { return m_rect.Width; } }
        public int Height { get { return m_rect.Height; } }
        public WriteableBitmap Bitmap { get => m_bitmap; }

        public byte[] Data { get => m_data; }
        public int Stride { get => m_stride; }



        public void commit()
        {
            // Pushes the whole array into the bitmap in one call; WriteableBitmap requires this on
            // the thread that owns it, here the UI thread.
            m_bitmap.WritePixels(m_rect, m_data, m_stride, 0, 0);
        }
    }
}
