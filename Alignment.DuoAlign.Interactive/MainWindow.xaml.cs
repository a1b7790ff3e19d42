/*
 * Connects the alignment engine to the window by queuing every event from the frame displayer, the
 * consistency monitor, the camera, the log and the alignment thread onto the dispatcher, where the
 * handlers update the controls and the flags that steer drawing. Each new frame is drawn in one of
 * four ways, chosen from the edge checker and those flags. The buttons save the typed projector
 * addresses, connect or disconnect, and start or cancel an alignment run. The aligner for that run
 * reports its progress, target and movement back through the same queue. Button enabling is not
 * bound to any state, so UpdateButtons must run after every change of connection or alignment
 * state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Alignment.DuoAlign.Interactive
{
    /// <summary>
    /// The camera view, the dot consistency gauge, the projector addresses, alignment and the log.
    /// </summary>
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// The spacing and button size that the dialogs share.
        /// </summary>
        private const double StandardMargin = 8;
        private const double StandardWidth = 80;
        private const double StandardHeight = 25;

        private readonly Formation formation;
        private readonly FrameDisplayer frameDisplayer;
        private readonly DotConsistencyMonitor dotConsistencyMonitor;

        // Written and read on the UI thread only.
        private bool hasTarget;
        /// <summary>
        /// Meaningful only while hasTarget is true; the current aligner's TargetSetEvent sets both.
        /// </summary>
        private Point target;
        /// <summary>
        /// While true, ShowFrame zooms in on target; it follows the aligner's movement events and
        /// is also cleared when the alignment thread finishes.
        /// </summary>
        private bool isMoving;
        /// <summary>
        /// True from the alignment thread's StartingEvent to its DoneEvent; UpdateButtons uses it
        /// to lock out connecting, aligning and settings during a run.
        /// </summary>
        private bool isAligning;

        public MainWindow(Formation formation, FrameDisplayer frameDisplayer)
        {
            InitializeComponent();
            this.formation = formation;
            this.frameDisplayer = frameDisplayer;

            // ShowFrame reads the flags and sets the image control, so it is queued rather than
            // run on the thread that raised the event.
            frameDisplayer.NewFrameEvent += (s, e) => OnUIThread(ShowFrame);

            dotConsistencyMonitor = new DotConsistencyMonitor(formation.FrameAndDotProvider);
            dotConsistencyMonitor.ConsistencyUpdatedEvent += (s, e) => OnUIThread(() => ShowConsistency(e.Arg));

            formation.SingleCamera.HasCameraEvent += (s, e) => OnUIThread(() => cameraStatusTextBlock.Text = "Camera connected");
            formation.SingleCamera.NoCameraEvent += (s, e) => OnUIThread(() => cameraStatusTextBlock.Text = "No camera found");

            formation.LogProvider.ErrorEvent += (s, e) => OnUIThread(() => AddLogLine("Error: " + e.Arg));
            formation.LogProvider.AlignmentEvent += (s, e) => OnUIThread(() => AddLogLine(e.Arg));
            formation.LogProvider.CameraEvent += (s, e) => OnUIThread(() => AddLogLine(e.Arg));
            formation.LogProvider.ProjectorEvent += (s, e) => OnUIThread(() => AddLogLine(e.Arg));

            formation.AlignmentThread.StartingEvent += (s, e) => OnUIThread(() => { isAligning = true; UpdateButtons(); });
            // Clearing isMoving here as well means a run that ends or is cancelled mid-move does
            // not leave later frames zoomed.
            formation.AlignmentThread.DoneEvent += (s, e) => OnUIThread(() => { isAligning = false; isMoving = false; UpdateButtons(); });

            fixedIPAddressTextBox.Text = formation.Settings.FixedIPAddress.Load();
            // The unfixed addresses are kept as a list and shown comma-separated, the same form
            // that connectButton_Click splits apart again.
            unfixedIPAddressesTextBox.Text = string.Join(",", formation.Settings.UnfixedIPAddresses.Load());
            UpdateButtons();
        }

        private void OnUIThread(Action action)
        {
            // BeginInvoke queues the action and returns at once, so the raising thread never waits
            // for the UI; queued actions run in the order they were queued.
            Dispatcher.BeginInvoke(action);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Formation.HandleExceptions(App.ShowErrorMessageBox, formation.Initialize);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stops any alignment, then the sockets and the camera; App.OnExit disposes the rest.
            formation.CloseAsync(() => { });
        }

        private void ShowFrame()
        {
            // Frames are drawn to the size set on the image control, not to the camera's size.
            Size size = new Size(cameraImage.Width, cameraImage.Height);
            // The order of the tests decides the mode: with no acceptable region known the frame
            // is drawn plain; otherwise movement wins over a target, so a moving run shows the
            // zoomed view even though a target is set.
            if (!formation.TooCloseToEdgeChecker.HasAcceptable)
            {
                frameDisplayer.DisplayPlain(Display, size);
            }
            else if (isMoving)
            {
                frameDisplayer.DisplayWithZoom(Display, size, target);
            }
            else if (hasTarget)
            {
                frameDisplayer.DisplayWithBoundary(Display, size, formation.TooCloseToEdgeChecker.Acceptable, target);
            }
            else
            {
                frameDisplayer.DisplayWithBoundary(Display, size, formation.TooCloseToEdgeChecker.Acceptable);
            }
        }

        /// <summary>
        /// Copies the bitmap into the image control; the bitmap is not kept after the call.
        /// </summary>
        private void Display(Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Bmp);
                // Rewinding is needed because Save leaves the position at the end, and BitmapImage
                // reads from the current position.
                stream.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad makes EndInit read the whole stream at once, so the image stays usable
                // after the using block disposes the stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                cameraImage.Source = image;
            }
        }

        /// <summary>
        /// 1.0 is a dot that stays where it was; the alignment needs the gauge to read Good.
        /// </summary>
        private void ShowConsistency(double consistency)
        {
            consistencyProgressBar.Value = consistency;
            // The bar shows the raw value; for example 0.8 reads Good and 0.74 reads Poor.
            consistencyTextBlock.Text = (consistency >= 0.75) ? "Good" : "Poor";
        }

        private void AddLogLine(string line)
        {
            logListBox.Items.Add(DateTime.Now.ToString("T") + "  " + line);
            // The list is never empty here, since a line was just added, so the last index is
            // always valid.
            logListBox.ScrollIntoView(logListBox.Items[logListBox.Items.Count - 1]);
        }

        private void UpdateButtons()
        {
            // While connected, the address boxes and Connect are locked; Disconnect and Align need
            // a connection and no run in progress; Cancel works only during a run; Settings is
            // locked during a run.
            bool isConnected = formation.ProjectorsConnector.IsConnected;
            fixedIPAddressTextBox.IsEnabled = !isConnected;
            unfixedIPAddressesTextBox.IsEnabled = !isConnected;
            connectButton.IsEnabled = !isConnected;
            disconnectButton.IsEnabled = isConnected && !isAligning;
            alignButton.IsEnabled = isConnected && !isAligning;
            cancelButton.IsEnabled = isAligning;
            settingsButton.IsEnabled = !isAligning;
        }

        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
            // The addresses are saved before connecting, so they are kept even if the connection
            // then fails; an input of "a, b,,c" is saved as a, b and c.
            formation.Settings.FixedIPAddress.Save(fixedIPAddressTextBox.Text.Trim());
            formation.Settings.UnfixedIPAddresses.Save(
                unfixedIPAddressesTextBox.Text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList());
            Formation.HandleExceptions(App.ShowErrorMessageBox, () =>
            {
                try
                {
                    // A FormatException is reported here by its message alone; any other exception
                    // is left to HandleExceptions.
                    formation.Connect(SerialProjectorsConnector.NormalTimeout);
                }
                catch (FormatException ex)
                {
                    App.ShowErrorMessageBox(ex.Message);
                }
            });
            // Runs whether or not Connect succeeded, so the buttons follow the connector's actual
            // state.
            UpdateButtons();
        }

        private void disconnectButton_Click(object sender, RoutedEventArgs e)
        {
            formation.ProjectorsConnector.Disconnect();
            UpdateButtons();
        }

        private void alignButton_Click(object sender, RoutedEventArgs e)
        {
            Formation.HandleExceptions(App.ShowErrorMessageBox, () =>
            {
                // Each run gets a new aligner, and its handlers are attached before the thread
                // starts so that no early event is missed.
                CenterManyProjectorAligner aligner = formation.CreateCenterManyProjectorAligner();
                aligner.ProgressChangedEvent += (s, args) => OnUIThread(() =>
                {
                    // Maximum is set before Value because a WPF progress bar clips Value to the
                    // current Maximum.
                    alignmentProgressBar.Maximum = aligner.ProgressDenominator;
                    alignmentProgressBar.Value = aligner.ProgressNumerator;
                });
                aligner.TargetSetEvent += (s, args) => OnUIThread(() =>
                {
                    target = args.Arg;
                    hasTarget = true;
                });
                aligner.MovementActiveEvent += (s, args) => OnUIThread(() => isMoving = true);
                aligner.MovementInactiveEvent += (s, args) => OnUIThread(() => isMoving = false);
                // Clearing the flag keeps the previous run's target from being drawn before the
                // new run sets one.
                hasTarget = false;
                formation.StartAlignmentThread(aligner);
            });
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The buttons do not change here; they change when the thread raises DoneEvent.
            formation.AlignmentThread.Cancel();
        }

        private void refreshCameraButton_Click(object sender, RoutedEventArgs e)
        {
            formation.SingleCamera.Refresh();
        }

        private void settingsButton_Click(object sender, RoutedEventArgs e)
        {
            Settings settings = formation.Settings;
            SettingsWindow window = new SettingsWindow(ClearIPAddressHistory, StandardMargin, StandardWidth, StandardHeight, settings);
            window.Owner = this;

            TestPatternIdentifier[] identifiers = (TestPatternIdentifier[])Enum.GetValues(typeof(TestPatternIdentifier));
            // Each list offers every identifier's saved name and its default, once each, so a
            // saved name equal to its default appears only one time.
            window.SetFixedList(identifiers.SelectMany(i => new[] { settings.GetFixedTestPattern(i).Load(), settings.GetFixedTestPattern(i).DefaultValue }).Distinct());
            window.SetUnfixedList(identifiers.SelectMany(i => new[] { settings.GetUnfixedTestPattern(i).Load(), settings.GetUnfixedTestPattern(i).DefaultValue }).Distinct());
            foreach (TestPatternIdentifier identifier in identifiers)
            {
                window.SetFixedName(identifier, settings.GetFixedTestPattern(identifier).Load());
                window.SetUnfixedName(identifier, settings.GetUnfixedTestPattern(identifier).Load());
            }
            window.TestPatternDelay = settings.TestPatternDelay.Load();
            window.LocalLoggingIsEnabled = settings.LocalLoggingIsEnabled.Load();
            window.ProjectorLoggingIsEnabled = settings.ProjectorLoggingIsEnabled.Load();
            window.TpcMessagingIsEnabled = settings.TpcMessagingIsEnabled.Load();

            // ShowDialog returns a nullable bool, and only true saves; closing or cancelling
            // leaves the settings as they were.
            if (window.ShowDialog() == true)
            {
                foreach (TestPatternIdentifier identifier in identifiers)
                {
                    settings.GetFixedTestPattern(identifier).Save(window.GetFixedName(identifier));
                    settings.GetUnfixedTestPattern(identifier).Save(window.GetUnfixedName(identifier));
                }
                settings.TestPatternDelay.Save(window.TestPatternDelay);
                settings.LocalLoggingIsEnabled.Save(window.LocalLoggingIsEnabled);
                settings.ProjectorLoggingIsEnabled.Save(window.ProjectorLoggingIsEnabled);
                settings.TpcMessagingIsEnabled.Save(window.TpcMessagingIsEnabled);
            }
        }

        /// <summary>
        /// The dialog calls this directly, so the history is cleared at once, even if the dialog is
        /// later cancelled, and the boxes are emptied to match.
        /// </summary>
        private void ClearIPAddressHistory()
        {
            formation.Settings.FixedIPAddress.Save("");
            formation.Settings.UnfixedIPAddresses.Save(new List<string>());
            fixedIPAddressTextBox.Text = "";
            unfixedIPAddressesTextBox.Text = "";
        }

        private void aboutButton_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow window = new AboutWindow(StandardMargin, StandardWidth, StandardHeight);
            window.Owner = this;
            window.ShowDialog();
        }
    }
}
