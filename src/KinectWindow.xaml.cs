/*
 * Runs the main window of a Kinect v1 field app. The window's KinectSensor dependency property is
 * bound into a KinectSensorManager on the view model; skeleton frames are scored into a people
 * count, the microphone spectrum is redrawn every 50 ms, and random words from a loaded list are
 * shown and spoken on a timer and when someone first appears. Startup work runs from Window_Loaded
 * at idle priority, and a found sensor always goes live through OnSensorLive. A lost sensor goes
 * through BeginReconnectLoop and a 2 s retry timer, which shows a splash and later falls back to
 * the field UI, while a 30 s watchdog shuts Windows down after 15 minutes without a camera.
 * Settings are loaded once in the constructor and saved after each user change, and a license
 * check gates sensor attach, snaps and recording start.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;
using Microsoft.Kinect;
using Microsoft.Samples.Kinect.WpfViewers;
using System.Speech.Synthesis;
using System.Timers;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    public partial class KinectWindow : Window
    {
        /// <summary>
        /// Used as the window title, in the version log line, in the About text and in the quit
        /// dialog title.
        /// </summary>
        public const string AppDisplayName = "TM DRAKE SLS";

        /// <summary>
        /// Holds the active sensor. The constructor binds the manager's KinectSensorProperty to
        /// this property, so any assignment here, including null, also reaches the manager, and
        /// OnKinectSensorChanged moves the skeleton handler and the spectrum's sensor on each
        /// change.
        /// </summary>
        public readonly static DependencyProperty KinectSensorProperty =
            DependencyProperty.Register(
                "KinectSensor",
                typeof(KinectSensor),
                typeof(KinectWindow),
              new PropertyMetadata(null, OnKinectSensorChanged));

        private readonly KinectWindowViewModel viewModel;
        private readonly Random random = new Random();
        /// <summary>
        /// Read once in the constructor from DrakeVoxWords; Ovilus_GenerateInternal picks from it
        /// uniformly at random and does nothing when it is null or empty.
        /// </summary>
        private readonly IList<string> drakeVoxWords;
        private readonly string drakeVoxSourceLabel;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so its handler only queues
        /// Ovilus_GenerateInternal onto the dispatcher. It is created with a 15 minute interval,
        /// and each generated word resets it to a random 5 to 15 minutes.
        /// </summary>
        private readonly System.Timers.Timer ovilusTimer;
        private readonly SpectrumService spectrum = new SpectrumService();
        /// <summary>
        /// Reused on every 50 ms spectrum tick: CopyLevels fills the level and peak arrays and
        /// CopyWave fills waveBuf, so painting allocates no sample arrays.
        /// </summary>
        private readonly float[] levelBuf = new float[SpectrumService.BarCount];
        private readonly float[] peakBuf = new float[SpectrumService.BarCount];
        private readonly float[] waveBuf = new float[SpectrumService.WavePoints];
        /// <summary>
        /// One row buffer shared by all 24 waterfall rows; PaintSpectrum refills it for each row
        /// before drawing that row's cells.
        /// </summary>
        private readonly float[] waterfallRow = new float[SpectrumService.BarCount];
        private readonly DispatcherTimer spectrumUiTimer;
        private readonly DispatcherTimer recUiTimer;
        private readonly DispatcherTimer mediaWatchTimer;
        private readonly DispatcherTimer depthHudTimer;
        private readonly DispatcherTimer batteryTimer;
        /// <summary>
        /// Stays null when InitTts fails; SpeakDrakeVox then stays silent and the DrakeVox log line
        /// reads "no TTS voice".
        /// </summary>
        private SpeechSynthesizer tts;
        private SessionRecorder sessionRecorder;
        /// <summary>
        /// Starts true, so the first F press or ToggleFullscreen call switches to a normal bordered
        /// window.
        /// </summary>
        private bool isFullscreen = true;
        /// <summary>
        /// Set only after SessionRecorder.Start returns. While true, clearing captures is refused,
        /// the media watch tick is skipped and skeleton frames leave the status line alone so the
        /// REC text stays.
        /// </summary>
        private bool isRecording;
        private bool mirrorEnabled;
        private bool drakeVoxTtsEnabled = true;
        private bool drakeVoxEnabled = true;
        private bool drakeVoxOnDetect = true;
        private bool spectrumEnabled = true;
        /// <summary>
        /// Upper bound on the per-frame people count; the Players buttons keep it between 1 and 6.
        /// </summary>
        private int maxPlayers = 2;
        private int trackedPeople;
        /// <summary>
        /// Count from the previous skeleton frame, kept so the change from zero people to at least
        /// one can fire a word once per appearance.
        /// </summary>
        private int previousTrackedPeople;
        /// <summary>
        /// MinValue makes the first detection pass the 30 second throttle.
        /// </summary>
        private DateTime lastDetectDrakeVoxUtc = DateTime.MinValue;
        private int captureCount;
        /// <summary>
        /// Minimum joint-confidence score, as a percent, for a skeleton to count; the Sensitivity
        /// buttons move it in steps of 5 between 25 and 95.
        /// </summary>
        private int sensitivityPercent = 25;

        // Brightness: -1 = not set yet
        private int brightnessPercent = -1;
        /// <summary>
        /// Status most recently shown on the reconnect splash or probed by the retry timer.
        /// </summary>
        private KinectStatus lastReconnectStatus = KinectStatus.Disconnected;
        /// <summary>
        /// Set by the first OnSensorLive and never cleared in this class; it chooses the reconnect
        /// splash over the startup splash and makes HideSplash show LIVE.
        /// </summary>
        private bool everConnected;
        /// <summary>
        /// Reset to 0 when a sensor goes live and counted up on each reconnect attempt; the splash
        /// shows it as "Retry #n".
        /// </summary>
        private int reconnectAttempt;
        private DispatcherTimer reconnectRetryTimer;
        /// <summary>
        /// Start of the splash now showing, compared with SplashAutoFieldUiAfter to decide when to
        /// fall back to the field UI; null while a sensor is live.
        /// </summary>
        private DateTime? splashShownUtc;
        /// <summary>
        /// While true, UpdateReconnectOverlay and BeginReconnectLoop keep the splash hidden and
        /// report the retries only on the status line and mode badge.
        /// </summary>
        private bool splashDismissedWaitingForCamera; // splash hidden, camera still retrying
        private static readonly TimeSpan SplashAutoFieldUiAfter = TimeSpan.FromSeconds(12);
        private bool launchedFromAutostart;
        private bool fakeBattery;
        /// <summary>
        /// A value of 0 to 100 comes from "--fake-battery=N" and pins the demo gauge at that level.
        /// </summary>
        private int fakeBatteryFixedPct = -1; // -1 = cycle sample levels
        /// <summary>
        /// Counts GetFakeBatteryState calls; the count modulo 4 picks one of four sample levels.
        /// </summary>
        private int fakeBatteryPhase;
        /// <summary>
        /// Start of the current no-camera spell. Only the first NoteCameraMissing of a spell sets
        /// it, so repeated reports do not restart the 15 minute shutdown clock.
        /// </summary>
        private DateTime? cameraMissingSinceUtc;
        private DispatcherTimer cameraWatchdogTimer;
        /// <summary>
        /// Latched once shutdown begins so later ticks return at once.
        /// </summary>
        private bool cameraWatchdogShutdownStarted;
        private bool cameraWatchdogEnabled = true;
        private static readonly TimeSpan CameraMissingShutdownAfter = TimeSpan.FromMinutes(15);
        /// <summary>
        /// True while the license check fails. It blocks every way of closing the license overlay:
        /// Escape, a click outside it, and the Close button.
        /// </summary>
        private bool licenseHardGate;

        /// <summary>
        /// The view model and binding come before InitializeComponent, and ApplySettings comes
        /// after it, because the settings reach named controls such as DepthViewer that
        /// InitializeComponent creates.
        /// </summary>
        public KinectWindow()
        {
            // Black starting canvas
            Background = Brushes.Black;
            // Background is set again after InitializeComponent because XAML loading can assign
            // its own value.
            Foreground = Brushes.LightGray;

            // Load must run before Words and SourceLabel are read.
            DrakeVoxWords.Load();
            drakeVoxWords = DrakeVoxWords.Words;
            drakeVoxSourceLabel = DrakeVoxWords.SourceLabel;

            viewModel = new KinectWindowViewModel();
            viewModel.KinectSensorManager = new KinectSensorManager();
            viewModel.KinectSensorManager.SkeletonStreamEnabled = true;
            viewModel.KinectSensorManager.DepthStreamEnabled = true;
            viewModel.KinectSensorManager.ColorStreamEnabled = true;
            // The color stream is asked for infrared frames at 640x480, 30 fps, so the color
            // viewer shows IR.
            viewModel.KinectSensorManager.ColorFormat = ColorImageFormat.InfraredResolution640x480Fps30;
            // The window is the binding source and the manager the target, so assigning
            // KinectSensor on the window drives the manager.
            System.Windows.Data.Binding kinectSensorBinding = new System.Windows.Data.Binding("KinectSensor") { Source = this };
            BindingOperations.SetBinding(
                viewModel.KinectSensorManager,
                KinectSensorManager.KinectSensorProperty,
                kinectSensorBinding);
            DataContext = viewModel;

            InitializeComponent();
            Background = Brushes.Black;
            Title = AppDisplayName;

            InitTts();

            // Unsubscribed again in Window_Closed. The first probe starts in Window_Loaded, or in
            // ApplySettings when defaults are restored.
            SessionCapture.ProbeFinished += OnCapturesProbeFinished;
            // saveAfter false here, so nothing is written back and no probe starts. ovilusTimer is
            // still null at this point, so ApplyDrakeVoxEnabled skips it and Window_Loaded starts
            // the timer later.
            ApplySettings(AppSettings.Load(), false);

            ovilusTimer = new System.Timers.Timer(15 * 60 * 1000) { AutoReset = true };
            // Runs off the UI thread, so it only queues work to the dispatcher.
            ovilusTimer.Elapsed += delegate
            {
                try
                {
                    // Avoids queuing onto a dispatcher that is closing; the catch below keeps any
                    // exception from escaping on the timer thread.
                    if (!Dispatcher.HasShutdownStarted)
                    {
                        Dispatcher.BeginInvoke((Action)Ovilus_GenerateInternal);
                    }
                }
                catch
                {
                    // Ignore timer callback errors.
                }
            };

            // About 20 repaints of the spectrum canvas per second.
            spectrumUiTimer = new DispatcherTimer();
            spectrumUiTimer.Interval = TimeSpan.FromMilliseconds(50);
            spectrumUiTimer.Tick += SpectrumUiTimer_Tick;

            // Four updates a second keep the REC badge's seconds field current.
            recUiTimer = new DispatcherTimer();
            recUiTimer.Interval = TimeSpan.FromMilliseconds(250);
            recUiTimer.Tick += RecUiTimer_Tick;

            mediaWatchTimer = new DispatcherTimer();
            mediaWatchTimer.Interval = TimeSpan.FromSeconds(2);
            mediaWatchTimer.Tick += MediaWatchTimer_Tick;

            depthHudTimer = new DispatcherTimer();
            depthHudTimer.Interval = TimeSpan.FromSeconds(1);
            depthHudTimer.Tick += delegate { RefreshDepthHudClock(); };

            batteryTimer = new DispatcherTimer();
            batteryTimer.Interval = TimeSpan.FromSeconds(15);
            batteryTimer.Tick += delegate { RefreshBatteryBadge(); };

            // Matches the "every 2s" wording on the reconnect splash.
            reconnectRetryTimer = new DispatcherTimer();
            reconnectRetryTimer.Interval = TimeSpan.FromSeconds(2);
            reconnectRetryTimer.Tick += ReconnectRetryTimer_Tick;

            cameraWatchdogTimer = new DispatcherTimer();
            // Checked every 30 s, so shutdown can come up to about 30 s after the 15 minute limit.
            cameraWatchdogTimer.Interval = TimeSpan.FromSeconds(30);
            cameraWatchdogTimer.Tick += CameraWatchdogTimer_Tick;

            Loaded += Window_Loaded;
            // The first element is the program path, which matches no flag. Flags are matched
            // without regard to case, and unknown arguments are ignored.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (string.Equals(arg, "--autostart", StringComparison.OrdinalIgnoreCase))
                {
                    launchedFromAutostart = true;
                }
                else if (string.Equals(arg, "--no-camera-timeout", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(arg, "--keep-alive", StringComparison.OrdinalIgnoreCase))
                {
                    // Either spelling disables the watchdog; StartCameraWatchdog then never starts
                    // its timer.
                    cameraWatchdogEnabled = false;
                }
                else if (string.Equals(arg, "--fake-battery", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(arg, "--demo-battery", StringComparison.OrdinalIgnoreCase))
                {
                    fakeBattery = true;
                }
                else if (arg != null && arg.StartsWith("--fake-battery=", StringComparison.OrdinalIgnoreCase))
                {
                    fakeBattery = true;
                    int pct;
                    if (int.TryParse(arg.Substring("--fake-battery=".Length), out pct))
                    {
                        fakeBatteryFixedPct = Math.Max(0, Math.Min(100, pct));
                    }
                }
            }
        }

        public KinectSensor KinectSensor
        {
            get { return (KinectSensor)GetValue(KinectSensorProperty); }
            set { SetValue(KinectSensorProperty, value); }
        }

        /// <summary>
        /// Pushes the status into the manager and lets UpdateReconnectOverlay show or hide the
        /// splash. KinectsStatusChanged calls it for the current sensor's non-Connected states.
        /// </summary>
        public void StatusChanged(KinectStatus status)
        {
            viewModel.KinectSensorManager.KinectSensorStatus = status;
            UpdateReconnectOverlay(status);
        }

        /// <summary>
        /// The old sensor is detached before the new one is attached, so only one sensor feeds
        /// Sensor_SkeletonFrameReady. The spectrum attach is deferred to Background priority and
        /// reads window.KinectSensor when it runs, not newSensor, so if the property changed again
        /// meanwhile the latest sensor is used.
        /// </summary>
        private static void OnKinectSensorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            KinectWindow window = (KinectWindow)d;
            try
            {
                KinectSensor oldSensor = e.OldValue as KinectSensor;
                KinectSensor newSensor = e.NewValue as KinectSensor;
                window.DetachSkeletonHandler(oldSensor);
                window.AttachSkeletonHandler(newSensor);
                // A null sensor counts as Disconnected, which shows a splash unless the app is
                // already waiting on the field UI.
                window.UpdateReconnectOverlay(newSensor != null ? newSensor.Status : KinectStatus.Disconnected);
                window.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
                {
                    try
                    {
                        window.spectrum.AttachSensor(window.KinectSensor);
                        window.UpdateSpectrumLabel();
                    }
                    catch (Exception ex)
                    {
                        App.LogException("SpectrumAttach", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                App.LogException("KinectSensorChanged", ex);
            }
        }

        /// <summary>
        /// A null sensor is ignored, and any exception from adding the handler is swallowed.
        /// </summary>
        private void AttachSkeletonHandler(KinectSensor sensor)
        {
            if (sensor == null)
            {
                return;
            }
            try
            {
                sensor.SkeletonFrameReady += Sensor_SkeletonFrameReady;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Removing a handler that was never added does nothing, so this is harmless for a sensor
        /// that was never attached.
        /// </summary>
        private void DetachSkeletonHandler(KinectSensor sensor)
        {
            if (sensor == null)
            {
                return;
            }
            try
            {
                sensor.SkeletonFrameReady -= Sensor_SkeletonFrameReady;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// A frame arriving off the UI thread is re-posted to the dispatcher with the same
        /// arguments, because the handler touches controls and fields that belong to the UI thread.
        /// </summary>
        private void Sensor_SkeletonFrameReady(object sender, SkeletonFrameReadyEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)delegate { Sensor_SkeletonFrameReady(sender, e); });
                return;
            }

            try
            {
                using (SkeletonFrame frame = e.OpenSkeletonFrame())
                {
                    // Covers a frame that can no longer be opened, for example after the re-post
                    // above.
                    if (frame == null)
                    {
                        return;
                    }

                    // A fresh array per frame, sized by the SDK's skeleton slot count, because
                    // CopySkeletonDataTo fills every slot.
                    Skeleton[] skeletons = new Skeleton[frame.SkeletonArrayLength];
                    frame.CopySkeletonDataTo(skeletons);
                    int tracked = 0;
                    // For example, the default 25 gives 0.25.
                    double thr = sensitivityPercent / 100.0;
                    foreach (Skeleton skel in skeletons)
                    {
                        if (skel == null || skel.TrackingState != SkeletonTrackingState.Tracked)
                        {
                            continue;
                        }
                        // Head and spine each add 1 when Tracked or 0.4 when Inferred, averaged
                        // over the joints that are either. For example, head Tracked and spine
                        // Inferred gives (1 + 0.4) / 2 = 0.7, which counts at up to 70%. Both
                        // Inferred gives 0.4, which counts at 25 to 40% but not at 45%. With
                        // neither joint, n is 0 and the score is 0, which fails every threshold
                        // above 0.001.
                        Joint jointHead = skel.Joints[JointType.Head];
                        Joint jointSpine = skel.Joints[JointType.Spine];
                        double sum = 0;
                        int n = 0;
                        if (jointHead.TrackingState == JointTrackingState.Tracked)
                        {
                            sum += 1;
                            n++;
                        }
                        else if (jointHead.TrackingState == JointTrackingState.Inferred)
                        {
                            sum += 0.4;
                            n++;
                        }
                        if (jointSpine.TrackingState == JointTrackingState.Tracked)
                        {
                            sum += 1;
                            n++;
                        }
                        else if (jointSpine.TrackingState == JointTrackingState.Inferred)
                        {
                            sum += 0.4;
                            n++;
                        }
                        double score = n > 0 ? sum / n : 0;
                        // The 0.001 margin lets a score that should equal the threshold pass
                        // despite floating-point rounding.
                        if (score + 0.001 >= thr)
                        {
                            tracked++;
                        }
                    }
                    // More people than the Players setting are counted as that setting.
                    if (tracked > maxPlayers)
                    {
                        tracked = maxPlayers;
                    }
                    // The old count is saved before it is replaced so the check below sees the
                    // change from zero in this frame only.
                    previousTrackedPeople = trackedPeople;
                    trackedPeople = tracked;
                    RefreshDepthHudPeople();
                    // Speaks when the first person appears, at most once per 30 s. For example,
                    // someone appears at 0 s (a word), leaves at 10 s and returns at 20 s (no
                    // word); a return at 40 s would speak.
                    if (drakeVoxEnabled && drakeVoxOnDetect
                        && previousTrackedPeople == 0 && trackedPeople > 0
                        && (DateTime.UtcNow - lastDetectDrakeVoxUtc).TotalSeconds >= 30)
                    {
                        lastDetectDrakeVoxUtc = DateTime.UtcNow;
                        Ovilus_GenerateInternal();
                    }
                    // Updated only while live and not recording. The quiet setter keeps this
                    // per-frame text out of the log, and "mic…" shows until the spectrum capture
                    // is running.
                    if (everConnected && KinectSensor != null && KinectSensor.Status == KinectStatus.Connected && !isRecording)
                    {
                        string mic = spectrum.IsRunning ? "mic" : "mic…";
                        SetStatusQuiet("Live · " + trackedPeople + " people · " + mic);
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        private void RefreshDepthHudClock()
        {
            if (DepthClockText != null)
            {
                DepthClockText.Text = DateTime.Now.ToString("yyyy-MM-dd  HH:mm:ss");
            }
        }

        /// <summary>
        /// Without fake mode, the badge is hidden when Windows reports no system battery or a
        /// charge fraction outside 0 to 1.01 (or NaN), which are treated as unknown.
        /// </summary>
        private void RefreshBatteryBadge()
        {
            if (BatteryGaugeImage == null)
            {
                return;
            }
            try
            {
                int pct;
                bool charging;
                if (fakeBattery)
                {
                    GetFakeBatteryState(out pct, out charging);
                }
                else
                {
                    PowerStatus ps = SystemInformation.PowerStatus;
                    BatteryChargeStatus bs = ps.BatteryChargeStatus;
                    if ((bs & BatteryChargeStatus.NoSystemBattery) != 0)
                    {
                        BatteryGaugeImage.Visibility = Visibility.Collapsed;
                        BatteryGaugeImage.Source = null;
                        return;
                    }
                    float life = ps.BatteryLifePercent;
                    if (life > 1.01f || float.IsNaN(life) || life < 0f)
                    {
                        BatteryGaugeImage.Visibility = Visibility.Collapsed;
                        BatteryGaugeImage.Source = null;
                        return;
                    }
                    // For example, a life of 0.456 gives 46.
                    pct = (int)Math.Round(Math.Max(0f, Math.Min(1f, life)) * 100f);
                    bool ac = ps.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online;
                    // Counts as charging when Windows says so or when on AC below 100%; on AC at
                    // 100% the gauge is not shown as charging.
                    charging = (bs & BatteryChargeStatus.Charging) != 0 || (ac && pct < 100);
                }

                BatteryGaugeImage.Source = BatteryGauge.Create(pct, charging, 36);
                BatteryGaugeImage.ToolTip = BatteryGauge.Tooltip(pct, charging, fakeBattery);
                BatteryGaugeImage.Visibility = Visibility.Visible;
            }
            catch
            {
                // In demo mode, a failure while drawing is retried once with the fake state; any
                // failure after that hides the badge like the normal path.
                if (fakeBattery)
                {
                    try
                    {
                        int pct2;
                        bool ch2;
                        GetFakeBatteryState(out pct2, out ch2);
                        BatteryGaugeImage.Source = BatteryGauge.Create(pct2, ch2, 36);
                        BatteryGaugeImage.ToolTip = BatteryGauge.Tooltip(pct2, ch2, true);
                        BatteryGaugeImage.Visibility = Visibility.Visible;
                        return;
                    }
                    catch
                    {
                        // fall through
                    }
                }
                BatteryGaugeImage.Visibility = Visibility.Collapsed;
                BatteryGaugeImage.Source = null;
            }
        }

        /// <summary>
        /// A fixed level always shows as charging. Otherwise each call advances through 72%
        /// discharging, 45% charging, 18% and 8% discharging, so with the 15 s battery timer the
        /// four samples repeat about once a minute.
        /// </summary>
        private void GetFakeBatteryState(out int pct, out bool charging)
        {
            if (fakeBatteryFixedPct >= 0)
            {
                pct = fakeBatteryFixedPct;
                charging = true;
                return;
            }
            switch (fakeBatteryPhase % 4)
            {
                case 0:
                    pct = 72;
                    charging = false;
                    break;
                case 1:
                    pct = 45;
                    charging = true;
                    break;
                case 2:
                    pct = 18;
                    charging = false;
                    break;
                default:
                    pct = 8;
                    charging = false;
                    break;
            }
            fakeBatteryPhase++;
        }

        private void RefreshDepthHudPeople()
        {
            if (DepthPeopleText != null)
            {
                DepthPeopleText.Text = "Detected " + trackedPeople;
            }
        }

        /// <summary>
        /// Handed to the recorder as GetBurnInLines. It refreshes the on-screen HUD and returns the
        /// same two lines, clock and people count, in the HUD's formats.
        /// </summary>
        private string[] GetDepthBurnInLines()
        {
            RefreshDepthHudClock();
            RefreshDepthHudPeople();
            return new string[2]
            {
                DateTime.Now.ToString("yyyy-MM-dd  HH:mm:ss"),
                "Detected " + trackedPeople
            };
        }

        /// <summary>
        /// Same as SetStatus but never writes to the log, for text that changes often, such as
        /// per-frame counts and retry counters.
        /// </summary>
        private void SetStatusQuiet(string text)
        {
            if (StatusText != null)
            {
                StatusText.Text = text ?? string.Empty;
            }
        }

        /// <summary>
        /// Rate -1 is one step slower than the default, and Volume 100 is the maximum. Any failure
        /// leaves tts null instead of throwing from the constructor.
        /// </summary>
        private void InitTts()
        {
            try
            {
                tts = new SpeechSynthesizer();
                tts.SetOutputToDefaultAudioDevice();
                tts.Rate = -1;
                tts.Volume = 100;
            }
            catch
            {
                tts = null;
            }
        }

        /// <summary>
        /// Cancels any word still being spoken so words never queue up. During a recording the word
        /// is also rendered on the thread pool by a separate synthesizer into an in-memory WAV and
        /// mixed into the recording at the audio sample count taken when it was spoken, so the
        /// saved file has the word where it was heard live.
        /// </summary>
        private void SpeakDrakeVox(string word)
        {
            if (!drakeVoxTtsEnabled || string.IsNullOrWhiteSpace(word) || tts == null)
            {
                return;
            }
            try
            {
                tts.SpeakAsyncCancelAll();
                tts.SpeakAsync(word);
                if (isRecording && sessionRecorder != null && sessionRecorder.IsRecording)
                {
                    // Taken before queuing, so the mix position marks when the word was spoken,
                    // not when the background render finished.
                    int atSample = sessionRecorder.AudioSampleCount;
                    string saying = word;
                    // Copied to a local so a later reset of sessionRecorder cannot affect this
                    // render; IsRecording is checked again after rendering because the recording
                    // may have stopped meanwhile.
                    SessionRecorder rec = sessionRecorder;
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate
                    {
                        try
                        {
                            using (SpeechSynthesizer sx = new SpeechSynthesizer())
                            {
                                try { sx.Rate = -1; } catch { }
                                try { sx.Volume = 100; } catch { }
                                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                                {
                                    sx.SetOutputToWaveStream(ms);
                                    sx.Speak(saying);
                                    byte[] wav = ms.ToArray();
                                    // A standard RIFF WAV header is 44 bytes, so a longer stream
                                    // holds some sample data.
                                    if (rec != null && rec.IsRecording && wav.Length > 44)
                                    {
                                        rec.MixDrakeVoxWave(wav, atSample);
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // ignore
                        }
                    });
                }
            }
            catch
            {
                // ignore
            }
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            Background = Brushes.Black;
        }

        /// <summary>
        /// The starting splash is shown first, and the rest of startup is queued at ApplicationIdle
        /// so the window can paint before the sensor and microphone work begins. An error in that
        /// deferred work is logged and leaves the starting splash up with a hint to check the log.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Background = Brushes.Black;
                ShowSplashStarting(0);
                SetStatus("Starting…");

                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    (Action)delegate
                    {
                        try
                        {
                            // Subscribed before TryAttachSensor scans, so a sensor that connects
                            // just after the scan still raises KinectsStatusChanged.
                            KinectSensor.KinectSensors.StatusChanged += KinectsStatusChanged;
                            try
                            {
                                Log(WindowsMicSetup.ApplyKinectCommunicationsDefaults());
                            }
                            catch (Exception micEx)
                            {
                                Log("Windows mic setup: " + micEx.Message);
                            }
                            TryAttachSensor();
                            // Started whatever the DrakeVox setting; when it is off, each tick
                            // reaches Ovilus_GenerateInternal, which returns at once.
                            if (!ovilusTimer.Enabled)
                            {
                                ovilusTimer.Start();
                            }
                            spectrumUiTimer.Start();
                            mediaWatchTimer.Start();
                            depthHudTimer.Start();
                            batteryTimer.Start();
                            // Runs after TryAttachSensor so its first check sees whether a sensor
                            // was attached.
                            StartCameraWatchdog();
                            RefreshDepthHudClock();
                            RefreshDepthHudPeople();
                            RefreshBatteryBadge();
                            UpdateSpectrumLabel();
                            Log(AppDisplayName + " " + GetAppVersionString());
                            Log("DrakeVox: " + drakeVoxSourceLabel + " · 5–15 min random");
                            Log("Settings: " + AppSettings.SettingsPath);
                            Log(cameraWatchdogEnabled
                                ? "Camera watchdog: shut down if no sensor for "
                                    + (int)CameraMissingShutdownAfter.TotalMinutes + " min"
                                : "Camera watchdog: OFF (--no-camera-timeout)");
                            if (fakeBattery)
                            {
                                Log("Battery badge: DEMO mode (--fake-battery)"
                                    + (fakeBatteryFixedPct >= 0
                                        ? " fixed " + fakeBatteryFixedPct + "%"
                                        : " cycling styles"));
                            }
                            // A null path means no encoder was found, so recordings use the AVI
                            // plus sidecar WAV path that the log line describes.
                            string ffm = SessionRecorder.FindFfmpegPath();
                            Log(ffm != null
                                ? "Record: MP4+audio ready (ffmpeg found, libx264) — mic + DrakeVox"
                                : "Record: AVI + sidecar WAV (install ffmpeg for MP4 — docs/RECORDING.md)");
                            if (SessionCapture.AutoProbeSuspended)
                            {
                                Log(SessionCapture.StatusNote);
                            }
                            else
                            {
                                Log("Captures: checking save folder…");
                            }
                            // Completion arrives through OnCapturesProbeFinished, which refreshes
                            // the save-folder label and capture count.
                            SessionCapture.BeginProbe();
                            RefreshSettingsButtons();
                            RefreshCaptureCount();
                            RefreshAboutLabel();
                            RefreshLicenseUi();
                            // If the license check fails, this stops the field session and pins
                            // the license overlay over the UI set up above.
                            ApplyLicenseGate(true);
                            RefreshCameraStatus();
                        }
                        catch (Exception ex)
                        {
                            App.LogException("AttachIdle", ex);
                            Log("ERROR AttachIdle: " + ex.Message);
                            ShowSplashStarting(0);
                            SetStatus("Camera start issue — check Settings → Log");
                        }
                    });
            }
            catch (Exception ex)
            {
                App.LogException("WindowLoaded", ex);
                Log("ERROR WindowLoaded: " + ex.Message);
            }
        }

        /// <summary>
        /// An active recording is stopped with logging so its file is finalized before the window
        /// goes, and settings are saved. Errors are logged or ignored, and closing is never
        /// cancelled.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (isRecording)
                {
                    StopRecordingInternal(true);
                }
            }
            catch (Exception ex)
            {
                App.LogException("WindowClosing.RecordStop", ex);
            }
            try
            {
                SaveSettingsNow();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// StopRecordingInternal finds no recorder if Closing already stopped it and then only
        /// resets state. The sensor property is cleared before the sensor is stopped, so the change
        /// callback detaches handlers and the manager sees null first.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            SessionCapture.ProbeFinished -= OnCapturesProbeFinished;
            StopRecordingInternal(false);
            KinectSensor.KinectSensors.StatusChanged -= KinectsStatusChanged;
            DetachSkeletonHandler(KinectSensor);
            spectrumUiTimer.Stop();
            if (recUiTimer != null)
            {
                recUiTimer.Stop();
            }
            if (mediaWatchTimer != null)
            {
                mediaWatchTimer.Stop();
            }
            if (depthHudTimer != null)
            {
                depthHudTimer.Stop();
            }
            if (batteryTimer != null)
            {
                batteryTimer.Stop();
            }
            if (reconnectRetryTimer != null)
            {
                reconnectRetryTimer.Stop();
            }
            if (cameraWatchdogTimer != null)
            {
                cameraWatchdogTimer.Stop();
            }
            spectrum.Dispose();
            if (ovilusTimer != null)
            {
                ovilusTimer.Stop();
                ovilusTimer.Dispose();
            }
            if (tts != null)
            {
                try
                {
                    tts.SpeakAsyncCancelAll();
                    tts.Dispose();
                }
                catch
                {
                    // ignore
                }
                tts = null;
            }
            KinectSensor sensor = KinectSensor;
            KinectSensor = null;
            if (sensor != null && sensor.IsRunning)
            {
                try { sensor.Stop(); } catch { }
            }
        }

        /// <summary>
        /// While the license check fails, status events are ignored, except that a newly connected
        /// sensor reapplies the gate. Otherwise events for the current sensor, or any event when no
        /// sensor is set, decide between going live and starting a reconnect.
        /// </summary>
        private void KinectsStatusChanged(object sender, StatusChangedEventArgs e)
        {
            if (!LicenseService.Evaluate().IsAllowed)
            {
                if (e.Status == KinectStatus.Connected)
                {
                    ApplyLicenseGate(false);
                }
                return;
            }
            if (KinectSensor == null || KinectSensor == e.Sensor)
            {
                if (e.Status == KinectStatus.Connected)
                {
                    // The same live setup as a sensor found at start or by the retry timer.
                    OnSensorLive(e.Sensor);
                    // Set after OnSensorLive so this text replaces the status that OnSensorLive's
                    // RefreshCameraStatus wrote.
                    SetStatus("Live · depth+SLS · IR PiP");
                }
                else
                {
                    if (e.Sensor == KinectSensor)
                    {
                        StatusChanged(e.Status);
                        // These states drop the sensor and start the reconnect loop; other states,
                        // such as Initializing, only update the overlay and keep the sensor.
                        if (e.Status == KinectStatus.Disconnected
                            || e.Status == KinectStatus.NotPowered
                            || e.Status == KinectStatus.InsufficientBandwidth
                            || e.Status == KinectStatus.NotReady
                            || e.Status == KinectStatus.Error)
                        {
                            // Clearing the property first detaches the skeleton handler and the
                            // manager before the reconnect UI starts.
                            KinectSensor = null;
                            BeginReconnectLoop(e.Status);
                        }
                    }
                }
            }
            else if (KinectSensor == null && e.Status == KinectStatus.Connected)
            {
                KinectSensor = e.Sensor;
            }
        }

        /// <summary>
        /// The license check comes first, and the first Connected sensor in the collection goes
        /// live. With none, a sensor seen before leads to the reconnect loop, a dismissed splash
        /// leaves the field UI waiting, and a first start shows the starting splash with its 12 s
        /// countdown; every branch leaves the 2 s retry timer running.
        /// </summary>
        private void TryAttachSensor()
        {
            if (!LicenseService.Evaluate().IsAllowed)
            {
                ApplyLicenseGate(true);
                return;
            }
            foreach (KinectSensor potential in KinectSensor.KinectSensors)
            {
                if (potential.Status == KinectStatus.Connected)
                {
                    OnSensorLive(potential);
                    return;
                }
            }

            if (everConnected)
            {
                BeginReconnectLoop(ProbeReconnectStatus());
            }
            else if (splashDismissedWaitingForCamera)
            {
                // Already out of startup splash; keep field UI, retry in background.
                EnsureReconnectTimer();
                SetStatus("No camera · waiting");
                SetModeBadge("WAIT");
            }
            else
            {
                splashShownUtc = DateTime.UtcNow;
                ShowSplashStarting((int)SplashAutoFieldUiAfter.TotalSeconds);
                EnsureReconnectTimer();
                SetStatus("Starting…");
            }
        }

        /// <summary>
        /// Resets all reconnect and splash state, stops the retry timer and clears the watchdog
        /// clock before assigning the sensor, whose change callback attaches the skeleton handler.
        /// The spectrum attach is queued at Background priority like the callback's and reads
        /// KinectSensor when it runs, then logs whether the mic started.
        /// </summary>
        private void OnSensorLive(KinectSensor sensor)
        {
            everConnected = true;
            reconnectAttempt = 0;
            splashDismissedWaitingForCamera = false;
            splashShownUtc = null;
            if (reconnectRetryTimer != null)
            {
                reconnectRetryTimer.Stop();
            }
            NoteCameraPresent();
            KinectSensor = sensor;
            HideSplash(true);
            Log("Camera connected");
            RefreshCameraStatus();

            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                (Action)delegate
                {
                    try
                    {
                        spectrum.AttachSensor(KinectSensor);
                        UpdateSpectrumLabel();
                        RefreshCameraStatus();
                        if (!string.IsNullOrEmpty(spectrum.LastWindowsMicNote))
                        {
                            Log(spectrum.LastWindowsMicNote);
                        }
                        Log(spectrum.IsRunning
                            ? "Spectrum mic: " + spectrum.DeviceLabel
                            : "Spectrum mic failed: " + (spectrum.Error ?? "unknown"));
                    }
                    catch (Exception ex)
                    {
                        App.LogException("SpectrumOnLive", ex);
                        Log("Spectrum attach error: " + ex.Message);
                    }
                });
        }

        /// <summary>
        /// Each call counts an attempt and starts the watchdog clock if it is not running. If the
        /// splash was already dismissed the field UI stays, with WAIT and a reconnect status;
        /// otherwise splashShownUtc is reset so the 12 s fallback is measured from this loss.
        /// </summary>
        private void BeginReconnectLoop(KinectStatus status)
        {
            lastReconnectStatus = status;
            reconnectAttempt++;
            NoteCameraMissing();

            if (splashDismissedWaitingForCamera)
            {
                EnsureReconnectTimer();
                SetStatus("Reconnect · " + FormatReconnectStatus(status));
                SetModeBadge("WAIT");
                return;
            }

            splashShownUtc = DateTime.UtcNow;
            ShowSplashReconnecting(status);
            EnsureReconnectTimer();
            SetStatus("Reconnect");
        }

        /// <summary>
        /// Safe to call repeatedly; it only starts a stopped timer.
        /// </summary>
        private void EnsureReconnectTimer()
        {
            if (reconnectRetryTimer != null && !reconnectRetryTimer.IsEnabled)
            {
                reconnectRetryTimer.Start();
            }
        }

        /// <summary>
        /// Does nothing when the watchdog is disabled. It seeds or clears the missing-since clock
        /// from the current state so the first tick 30 s later has a start time.
        /// </summary>
        private void StartCameraWatchdog()
        {
            if (!cameraWatchdogEnabled || cameraWatchdogTimer == null)
            {
                return;
            }
            if (!IsCameraConnectedNow())
            {
                NoteCameraMissing();
            }
            else
            {
                NoteCameraPresent();
            }
            if (!cameraWatchdogTimer.IsEnabled)
            {
                cameraWatchdogTimer.Start();
            }
        }

        /// <summary>
        /// Checks the current sensor, then every sensor in the collection. An enumeration error
        /// counts as no camera, which adds to the watchdog's shutdown clock.
        /// </summary>
        private bool IsCameraConnectedNow()
        {
            try
            {
                if (KinectSensor != null && KinectSensor.Status == KinectStatus.Connected)
                {
                    return true;
                }
                foreach (KinectSensor ks in KinectSensor.KinectSensors)
                {
                    if (ks.Status == KinectStatus.Connected)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // ignore
            }
            return false;
        }

        private void NoteCameraPresent()
        {
            cameraMissingSinceUtc = null;
        }

        private void NoteCameraMissing()
        {
            if (!cameraMissingSinceUtc.HasValue)
            {
                cameraMissingSinceUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// For example, with the camera lost at 0:00, a tick at 10:00 leaves 5:00 and shows "~5
        /// min"; a tick at 12:10 leaves 2:50, and rounding up shows "~3 min". The first tick at
        /// 15:00 or later shuts down, and Math.Max keeps the shown minutes at 1 or more.
        /// </summary>
        private void CameraWatchdogTimer_Tick(object sender, EventArgs e)
        {
            if (!cameraWatchdogEnabled || cameraWatchdogShutdownStarted)
            {
                return;
            }
            if (IsCameraConnectedNow())
            {
                NoteCameraPresent();
                return;
            }
            NoteCameraMissing();
            if (!cameraMissingSinceUtc.HasValue)
            {
                return;
            }
            TimeSpan missing = DateTime.UtcNow - cameraMissingSinceUtc.Value;
            TimeSpan remaining = CameraMissingShutdownAfter - missing;
            if (remaining.TotalMinutes <= 5 && remaining.TotalSeconds > 0)
            {
                int min = Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes));
                SetStatus("No camera · shut down in ~" + min + " min");
            }
            if (missing < CameraMissingShutdownAfter)
            {
                return;
            }
            // The latch is set and the timer stopped before ExitFieldSession, so no later tick can
            // request a second shutdown.
            cameraWatchdogShutdownStarted = true;
            if (cameraWatchdogTimer != null)
            {
                cameraWatchdogTimer.Stop();
            }
            int minutes = (int)CameraMissingShutdownAfter.TotalMinutes;
            Log("Camera not detected for " + minutes + " min — shutting down");
            SetStatus("No camera " + minutes + " min — shutting down…");
            // Same shutdown as cold Quit: wait 5s, force close (no save-prompt deadlock).
            ExitFieldSession(true);
        }

        /// <summary>
        /// A live current sensor just stops retrying, and any connected sensor goes live through
        /// OnSensorLive. Otherwise the probed status drives one of three displays: the field-UI
        /// waiting status, the reconnect splash with its 12 s fallback, or the startup countdown
        /// before falling back.
        /// </summary>
        private void ReconnectRetryTimer_Tick(object sender, EventArgs e)
        {
            if (KinectSensor != null && KinectSensor.Status == KinectStatus.Connected)
            {
                reconnectRetryTimer.Stop();
                HideSplash(true);
                return;
            }

            foreach (KinectSensor potential in KinectSensor.KinectSensors)
            {
                if (potential.Status == KinectStatus.Connected)
                {
                    OnSensorLive(potential);
                    return;
                }
            }

            KinectStatus probed = ProbeReconnectStatus();

            if (splashDismissedWaitingForCamera)
            {
                reconnectAttempt++;
                string tip = TipForReconnectStatus(probed);
                // Quiet, so a retry every 2 s stays out of the log, and held back in the watchdog's
                // last 5 minutes, so its shutdown countdown stays on the status line.
                if (!cameraWatchdogEnabled || !cameraMissingSinceUtc.HasValue
                    || DateTime.UtcNow - cameraMissingSinceUtc.Value < CameraMissingShutdownAfter - TimeSpan.FromMinutes(5))
                {
                    SetStatusQuiet("No camera · retry " + reconnectAttempt + " · " + tip);
                }
                SetModeBadge("WAIT");
                return;
            }

            if (everConnected)
            {
                reconnectAttempt++;
                lastReconnectStatus = probed;
                ShowSplashReconnecting(probed);
                if (splashShownUtc.HasValue && DateTime.UtcNow - splashShownUtc.Value >= SplashAutoFieldUiAfter)
                {
                    DismissSplashToFieldUi("reconnect splash timeout");
                }
                return;
            }

            // Never seen the camera yet: brief startup splash, then field UI anyway.
            if (!splashShownUtc.HasValue)
            {
                splashShownUtc = DateTime.UtcNow;
            }
            TimeSpan elapsed = DateTime.UtcNow - splashShownUtc.Value;
            if (elapsed < SplashAutoFieldUiAfter)
            {
                // For example, a tick 4.5 s after the splash appeared leaves 7.5 s, which rounds
                // up to 8, so the hint reads "(8s)".
                int left = Math.Max(1, (int)Math.Ceiling((SplashAutoFieldUiAfter - elapsed).TotalSeconds));
                ShowSplashStarting(left);
                return;
            }

            DismissSplashToFieldUi("startup splash timeout");
        }

        /// <summary>
        /// Connected, NotPowered and InsufficientBandwidth are returned as soon as any sensor
        /// reports them. Otherwise the last sensor in NotReady, Initializing, Error,
        /// DeviceNotSupported or DeviceNotGenuine decides. No sensors, an error before any sensor
        /// was seen, or only other states give Disconnected.
        /// </summary>
        private KinectStatus ProbeReconnectStatus()
        {
            bool any = false;
            KinectStatus waiting = KinectStatus.Disconnected;
            try
            {
                foreach (KinectSensor ks in KinectSensor.KinectSensors)
                {
                    any = true;
                    KinectStatus st = ks.Status;
                    if (st == KinectStatus.Connected)
                    {
                        return KinectStatus.Connected;
                    }
                    if (st == KinectStatus.NotPowered)
                    {
                        return KinectStatus.NotPowered;
                    }
                    if (st == KinectStatus.InsufficientBandwidth)
                    {
                        return KinectStatus.InsufficientBandwidth;
                    }
                    if (st == KinectStatus.NotReady || st == KinectStatus.Initializing)
                    {
                        waiting = st;
                    }
                    else if (st == KinectStatus.Error
                        || st == KinectStatus.DeviceNotSupported
                        || st == KinectStatus.DeviceNotGenuine)
                    {
                        waiting = st;
                    }
                }
            }
            catch
            {
                // ignore
            }
            if (!any)
            {
                return KinectStatus.Disconnected;
            }
            return waiting;
        }

        /// <summary>
        /// Short splash label for each status; any status not listed shows its enum name.
        /// </summary>
        private static string FormatReconnectStatus(KinectStatus status)
        {
            switch (status)
            {
                case KinectStatus.NotPowered:
                    return "No camera power";
                case KinectStatus.Disconnected:
                    return "Camera disconnected";
                case KinectStatus.InsufficientBandwidth:
                    return "USB bandwidth low";
                case KinectStatus.NotReady:
                    return "Camera not ready";
                case KinectStatus.Initializing:
                    return "Camera starting";
                case KinectStatus.Error:
                    return "Camera error";
                case KinectStatus.DeviceNotSupported:
                    return "Unsupported camera";
                case KinectStatus.DeviceNotGenuine:
                    return "Unsupported camera";
                default:
                    return status.ToString();
            }
        }

        /// <summary>
        /// Hint line for the splash and the waiting status; Initializing and NotReady share one
        /// hint, and any other status gets the general power and cable hint.
        /// </summary>
        private static string TipForReconnectStatus(KinectStatus status)
        {
            switch (status)
            {
                case KinectStatus.NotPowered:
                    return "Restore the camera 12V power brick · Tablet OTG charge is OK";
                case KinectStatus.Disconnected:
                    return "Check the USB data cable to the camera · Restore 12V power if unplugged";
                case KinectStatus.InsufficientBandwidth:
                    return "Use a direct USB port · Unplug other USB devices and retry";
                case KinectStatus.Initializing:
                case KinectStatus.NotReady:
                    return "Leave the camera power and USB connected · Waiting for the sensor";
                case KinectStatus.Error:
                    return "Check the camera 12V power brick and USB data cable · Then retry";
                default:
                    return "Check the camera 12V power brick and USB data cable · Tablet OTG charge is OK";
            }
        }

        /// <summary>
        /// splashShownUtc is only set when empty, so the countdown refreshes each retry tick do not
        /// restart the 12 s grace. A value of 0 or less shows a plain "Please wait".
        /// </summary>
        private void ShowSplashStarting(int secondsLeftInGrace = 0)
        {
            if (ReconnectOverlay == null)
            {
                return;
            }
            if (!splashShownUtc.HasValue)
            {
                splashShownUtc = DateTime.UtcNow;
            }
            ReconnectOverlay.Visibility = Visibility.Visible;
            if (SplashTitle != null)
            {
                SplashTitle.Text = "Starting SLS Camera";
                SplashTitle.Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xDC));
            }
            if (SplashDetail != null)
            {
                SplashDetail.Text = "Turning on the camera…";
            }
            if (SplashHint != null)
            {
                SplashHint.Text = secondsLeftInGrace > 0
                    ? "Please wait · checking for camera (" + secondsLeftInGrace + "s)"
                    : "Please wait";
            }
            SetModeBadge("STARTING");
        }

        /// <summary>
        /// The cyan title tells this splash apart from the gray starting splash; the detail line
        /// shows the status label and retry count.
        /// </summary>
        private void ShowSplashReconnecting(KinectStatus status)
        {
            if (ReconnectOverlay == null)
            {
                return;
            }
            if (!splashShownUtc.HasValue)
            {
                splashShownUtc = DateTime.UtcNow;
            }
            lastReconnectStatus = status;
            ReconnectOverlay.Visibility = Visibility.Visible;
            if (SplashTitle != null)
            {
                SplashTitle.Text = "Reconnecting to SLS Camera";
                SplashTitle.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0xFF));
            }
            if (SplashDetail != null)
            {
                SplashDetail.Text = FormatReconnectStatus(status)
                    + "  ·  Retry #" + reconnectAttempt
                    + " · every 2s";
            }
            if (SplashHint != null)
            {
                SplashHint.Text = TipForReconnectStatus(status);
            }
            SetModeBadge("RECONNECT");
        }

        /// <summary>
        /// Returns early when already dismissed and the overlay is hidden, so repeated timeouts do
        /// not log again. Setting the flag keeps UpdateReconnectOverlay and BeginReconnectLoop from
        /// showing the splash again until OnSensorLive clears it; retries continue on the timer.
        /// </summary>
        private void DismissSplashToFieldUi(string reason)
        {
            if (splashDismissedWaitingForCamera
                && ReconnectOverlay != null
                && ReconnectOverlay.Visibility != Visibility.Visible)
            {
                return;
            }
            splashDismissedWaitingForCamera = true;
            HideSplash(false);
            EnsureReconnectTimer();
            string tip = TipForReconnectStatus(ProbeReconnectStatus());
            SetStatus("No camera · " + tip);
            SetModeBadge("WAIT");
            Log("Splash → field UI (" + reason + ") — retrying camera in background");
        }

        /// <summary>
        /// LIVE is shown only when forced or after some sensor has been live; otherwise the badge
        /// is left for the caller, which sets WAIT.
        /// </summary>
        private void HideSplash(bool forceLiveBadge)
        {
            if (ReconnectOverlay != null)
            {
                ReconnectOverlay.Visibility = Visibility.Collapsed;
            }
            if (forceLiveBadge || everConnected)
            {
                SetModeBadge("LIVE");
            }
        }

        /// <summary>
        /// Null or empty text leaves the badge unchanged.
        /// </summary>
        private void SetModeBadge(string text)
        {
            if (ModeBadge != null && !string.IsNullOrEmpty(text))
            {
                ModeBadge.Text = text;
            }
        }

        /// <summary>
        /// Connected hides the splash. Other states show the reconnect splash if a sensor was ever
        /// live, or the starting splash if not, unless the field UI is already waiting.
        /// </summary>
        private void UpdateReconnectOverlay(KinectStatus status)
        {
            if (status == KinectStatus.Connected)
            {
                HideSplash(true);
                return;
            }

            if (splashDismissedWaitingForCamera)
            {
                // Startup splash already ended; do not flip back to "reconnecting" UI.
                return;
            }

            if (everConnected)
            {
                ShowSplashReconnecting(status);
            }
            else
            {
                ShowSplashStarting(0);
            }
        }

        /// <summary>
        /// Every status is logged except mic gain and spectrum style changes (matched by prefix)
        /// and the exact toggle texts listed, which would otherwise fill the log.
        /// </summary>
        private void SetStatus(string text)
        {
            if (StatusText != null)
            {
                StatusText.Text = text ?? string.Empty;
            }
            if (!string.IsNullOrEmpty(text)
                && !text.StartsWith("Spectrum:", StringComparison.Ordinal)
                && !text.StartsWith("Mic gain", StringComparison.Ordinal)
                && text != "Settings"
                && text != "Ready"
                && text != "Fullscreen"
                && text != "Windowed")
            {
                Log(text);
            }
        }

        /// <summary>
        /// Each line is appended to session.log under the local application data folder on the
        /// caller's thread, and file errors are ignored. It is then inserted at the top of LogList,
        /// which keeps the newest 200 entries; off the UI thread the insert is queued, and it is
        /// dropped once the dispatcher is shutting down.
        /// </summary>
        private void Log(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + message;
            try
            {
                string dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TM Drake SLS");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(dir, "session.log"),
                    line + Environment.NewLine);
            }
            catch
            {
                // ignore
            }
            Action del = delegate
            {
                if (LogList == null)
                {
                    return;
                }
                LogList.Items.Insert(0, line);
                while (LogList.Items.Count > 200)
                {
                    LogList.Items.RemoveAt(LogList.Items.Count - 1);
                }
            };
            if (Dispatcher.CheckAccess())
            {
                del();
            }
            else if (!Dispatcher.HasShutdownStarted)
            {
                Dispatcher.BeginInvoke(del);
            }
        }

        /// <summary>
        /// A live sensor reports the mic state, for example gain 2.5 as "mic OK x2.5". Otherwise a
        /// connected but not yet assigned sensor shows as connecting, and none shows the power and
        /// USB hint.
        /// </summary>
        private void RefreshCameraStatus()
        {
            if (KinectSensor != null && KinectSensor.Status == KinectStatus.Connected)
            {
                string mic = spectrum.IsRunning
                    ? ("mic OK x" + spectrum.MicGain.ToString("0.0"))
                    : (string.IsNullOrEmpty(spectrum.Error) ? "mic starting…" : ("mic: " + spectrum.Error));
                SetStatus("Live · depth+SLS · IR PiP · " + mic);
                return;
            }
            int n = 0;
            try
            {
                foreach (KinectSensor potential in KinectSensor.KinectSensors)
                {
                    if (potential.Status == KinectStatus.Connected)
                    {
                        n++;
                    }
                }
            }
            catch
            {
                // ignore
            }
            if (n > 0)
            {
                SetStatus("Camera found — connecting…");
            }
            else
            {
                SetStatus("No camera · check power brick and USB");
            }
        }

        /// <summary>
        /// The settings text shows device and gain while capture runs, else the spectrum error or
        /// "mic off".
        /// </summary>
        private void UpdateSpectrumLabel()
        {
            string info = spectrum.IsRunning
                ? (spectrum.DeviceLabel + " · x" + spectrum.MicGain.ToString("0.0"))
                : (string.IsNullOrEmpty(spectrum.Error) ? "mic off" : spectrum.Error);
            if (BtnSpectrumStyle != null)
            {
                BtnSpectrumStyle.Content = "Style: " + spectrum.StyleLabel;
            }
            if (SettingsSpectrumInfo != null)
            {
                SettingsSpectrumInfo.Text = info
                    + "  |  Mic +/− (digital boost; AGC on)"
                    + "  |  tap Style to cycle";
            }
        }

        /// <summary>
        /// Restarts mic capture whenever a sensor is live but the spectrum is not running, then
        /// copies fresh levels and wave samples and repaints. Nothing happens while the spectrum is
        /// switched off.
        /// </summary>
        private void SpectrumUiTimer_Tick(object sender, EventArgs e)
        {
            if (SpectrumCanvas == null || !spectrumEnabled)
            {
                return;
            }
            if (KinectSensor != null
                && KinectSensor.Status == KinectStatus.Connected
                && !spectrum.IsRunning)
            {
                spectrum.EnsureRunning();
                UpdateSpectrumLabel();
            }
            spectrum.CopyLevels(levelBuf, peakBuf);
            spectrum.CopyWave(waveBuf);
            PaintSpectrum();
        }

        /// <summary>
        /// Clears the canvas and rebuilds every shape on each tick. The styles "win98" and "wave"
        /// draw a waveform, "waterfall" draws a level history grid, and every other style draws one
        /// bar per band. A canvas under 8 px in either dimension is skipped.
        /// </summary>
        private void PaintSpectrum()
        {
            double w = SpectrumCanvas.ActualWidth;
            double h = SpectrumCanvas.ActualHeight;
            if (w < 8 || h < 8)
            {
                return;
            }

            SpectrumCanvas.Children.Clear();
            string style = spectrum.StyleId;

            const int bars = SpectrumService.BarCount;

            if (style == "win98" || style == "wave")
            {
                if (style == "win98")
                {
                    System.Windows.Shapes.Rectangle screen = new System.Windows.Shapes.Rectangle();
                    screen.Width = w;
                    screen.Height = h;
                    screen.Fill = new SolidColorBrush(Color.FromRgb(0, 0, 0));
                    SpectrumCanvas.Children.Add(screen);
                    // Three horizontal lines at the quarters, seven vertical lines at the eighths,
                    // then a brighter center line as the zero level.
                    for (int g = 1; g < 4; g++)
                    {
                        double fy = h * g / 4.0;
                        System.Windows.Shapes.Line grid = new System.Windows.Shapes.Line();
                        grid.X1 = 0;
                        grid.X2 = w;
                        grid.Y1 = fy;
                        grid.Y2 = fy;
                        grid.Stroke = new SolidColorBrush(Color.FromRgb(0, 0x40, 0));
                        grid.StrokeThickness = 1;
                        SpectrumCanvas.Children.Add(grid);
                    }
                    for (int g2 = 1; g2 < 8; g2++)
                    {
                        double gx = w * g2 / 8.0;
                        System.Windows.Shapes.Line vgrid = new System.Windows.Shapes.Line();
                        vgrid.X1 = gx;
                        vgrid.X2 = gx;
                        vgrid.Y1 = 0;
                        vgrid.Y2 = h;
                        vgrid.Stroke = new SolidColorBrush(Color.FromRgb(0, 0x33, 0));
                        vgrid.StrokeThickness = 1;
                        SpectrumCanvas.Children.Add(vgrid);
                    }
                    System.Windows.Shapes.Line zero = new System.Windows.Shapes.Line();
                    zero.X1 = 0;
                    zero.X2 = w;
                    zero.Y1 = h / 2.0;
                    zero.Y2 = h / 2.0;
                    zero.Stroke = new SolidColorBrush(Color.FromRgb(0, 0x66, 0));
                    zero.StrokeThickness = 1;
                    SpectrumCanvas.Children.Add(zero);
                }

                int np = SpectrumService.WavePoints;
                StreamGeometry geom = new StreamGeometry();
                using (StreamGeometryContext gctx = geom.Open())
                {
                    bool figureStarted = false;
                    for (int i = 0; i < np; i++)
                    {
                        // Spreads the points so the first sits at x = 0 and the last at the full
                        // width.
                        double x = (double)i / (np - 1) * w;
                        float s = waveBuf[i];
                        // A sample of +1 maps to 5% of the height from the top and -1 to 95%, then
                        // y is kept 1 px inside the canvas. For example, with h = 80 a sample of
                        // 0.5 gives 40 - 18 = 22.
                        double y = h * 0.5 - s * h * 0.45;
                        if (y < 1)
                        {
                            y = 1;
                        }
                        if (y > h - 1)
                        {
                            y = h - 1;
                        }
                        if (!figureStarted)
                        {
                            gctx.BeginFigure(new Point(x, y), false, false);
                            figureStarted = true;
                        }
                        else
                        {
                            gctx.LineTo(new Point(x, y), true, false);
                        }
                    }
                }
                // A frozen geometry cannot be changed and can be shared by WPF's renderer without
                // change tracking.
                geom.Freeze();
                Color wfCol = style == "win98"
                    ? Color.FromRgb(0x33, 0xFF, 0x33)
                    : Color.FromRgb(0x00, 0xFF, 0xB4);
                System.Windows.Shapes.Path waveLine = new System.Windows.Shapes.Path();
                waveLine.Data = geom;
                waveLine.Stroke = new SolidColorBrush(wfCol);
                waveLine.StrokeThickness = style == "win98" ? 1.8 : 2.2;
                waveLine.StrokeLineJoin = PenLineJoin.Round;
                SpectrumCanvas.Children.Add(waveLine);
                return;
            }

            if (style == "waterfall")
            {
                // Draws 24 rows of BarCount cells, asking the spectrum service for the row at each
                // index. Cells are 0.5 px wider and taller than their slot so neighbors overlap
                // and no seams show at fractional sizes.
                int rows = 24;
                double rh = h / rows;
                double cw = w / bars;
                for (int row = 0; row < rows; row++)
                {
                    spectrum.CopyWaterfallRow(row, waterfallRow);
                    for (int c = 0; c < bars; c++)
                    {
                        double level = waterfallRow[c];
                        if (level < 0)
                        {
                            level = 0;
                        }
                        if (level > 1)
                        {
                            level = 1;
                        }
                        byte gv = (byte)(level * 255);
                        System.Windows.Shapes.Rectangle cell = new System.Windows.Shapes.Rectangle();
                        cell.Width = Math.Max(1, cw + 0.5);
                        cell.Height = Math.Max(1, rh + 0.5);
                        // For example, a level of 0.5 gives green 127 and blue 88.
                        cell.Fill = new SolidColorBrush(Color.FromRgb(0, gv, (byte)(gv * 0.7)));
                        Canvas.SetLeft(cell, c * cw);
                        Canvas.SetTop(cell, row * rh);
                        SpectrumCanvas.Children.Add(cell);
                    }
                }
                return;
            }

            int n = bars;
            double gap = 1.2;
            // Bars and gaps share the width, with one more gap than bars. For example, a 400 px
            // canvas with 32 bars gives (400 - 39.6) / 32, about 11.3 px per bar; bars never get
            // narrower than 2 px.
            double bw = Math.Max(2, (w - gap * (n + 1)) / n);
            for (int i = 0; i < n; i++)
            {
                double lv = levelBuf[i];
                if (lv < 0)
                {
                    lv = 0;
                }
                if (lv > 1)
                {
                    lv = 1;
                }
                double pk = peakBuf[i];
                if (pk < 0)
                {
                    pk = 0;
                }
                if (pk > 1)
                {
                    pk = 1;
                }
                // Leaves 2 px below and 4 px above the full-scale bar. For example, with h = 80
                // and a level of 0.5, the bar is 37 px tall with its top at 41.
                double bh = Math.Max(1, lv * (h - 6));
                double x = gap + i * (bw + gap);
                double y = h - bh - 2;

                if (style == "dots")
                {
                    // One dot per tenth of level, at least one, stacked upward 5 px apart from 6
                    // px above the bottom. For example, a level of 0.73 gives 7 dots.
                    int steps = Math.Max(1, (int)(lv * 10));
                    for (int s = 0; s < steps; s++)
                    {
                        System.Windows.Shapes.Ellipse dot = new System.Windows.Shapes.Ellipse();
                        dot.Width = Math.Max(2, bw - 1);
                        dot.Height = 3;
                        dot.Fill = new SolidColorBrush(Color.FromRgb(0, 0xFF, 0xB4));
                        Canvas.SetLeft(dot, x);
                        Canvas.SetTop(dot, h - 6 - s * 5);
                        SpectrumCanvas.Children.Add(dot);
                    }
                    continue;
                }

                Color fc;
                if (style == "heat")
                {
                    // Red rises from 30 to 250 with level; green falls from 200 toward 90 up to
                    // 0.55 and then climbs again. For example, 0.3 gives red 96 and green 140, and
                    // 0.9 gives red 228 and green 140.
                    byte r = (byte)(30 + lv * 220);
                    byte gch = (byte)(lv > 0.55 ? (lv - 0.55) * 400 : 200 * (1 - lv));
                    fc = Color.FromRgb(r, (byte)Math.Min(255, (int)gch), 24);
                }
                else if (style == "classic")
                {
                    if (lv > 0.75)
                    {
                        fc = Color.FromRgb(0xFF, 0x44, 0x22);
                    }
                    else if (lv > 0.45)
                    {
                        fc = Color.FromRgb(0xFF, 0xCC, 0x22);
                    }
                    else
                    {
                        fc = Color.FromRgb(0x22, 0xDD, 0x66);
                    }
                }
                else if (style == "bands")
                {
                    // Integer math splits the bars into four equal color groups from low to high,
                    // and opacity then rises from 120 to 255 with level.
                    int band = i * 4 / n;
                    switch (band)
                    {
                        case 0: fc = Color.FromRgb(0x00, 0xAA, 0xFF); break;
                        case 1: fc = Color.FromRgb(0x00, 0xFF, 0xB4); break;
                        case 2: fc = Color.FromRgb(0xFF, 0xCC, 0x00); break;
                        default: fc = Color.FromRgb(0xFF, 0x44, 0x88); break;
                    }
                    fc = Color.FromArgb((byte)(120 + lv * 135), fc.R, fc.G, fc.B);
                }
                else if (style == "glow")
                {
                    fc = Color.FromArgb((byte)(80 + lv * 175), 0x66, 0xFF, 0xDD);
                }
                else
                {
                    // Every other style id, including "phosphor" and "mirror", gets this teal
                    // whose opacity runs from 140 to 240 with level.
                    fc = Color.FromArgb((byte)(140 + lv * 100), 0x00, 0xFF, 0xB4);
                }

                System.Windows.Shapes.Rectangle rect = new System.Windows.Shapes.Rectangle();
                rect.Width = bw;
                rect.Height = bh;
                rect.Fill = new SolidColorBrush(fc);
                rect.RadiusX = style == "glow" ? 2 : 0;
                rect.RadiusY = style == "glow" ? 2 : 0;
                Canvas.SetLeft(rect, x);
                Canvas.SetTop(rect, y);
                SpectrumCanvas.Children.Add(rect);

                if (style == "phosphor" || style == "mirror" || style == "classic")
                {
                    // Peak markers sit at the held peak level on the same scale as the bars and
                    // are kept at or below the canvas top.
                    double peakY = h - pk * (h - 6) - 2;
                    System.Windows.Shapes.Rectangle peak = new System.Windows.Shapes.Rectangle();
                    peak.Width = bw;
                    peak.Height = 2;
                    peak.Fill = new SolidColorBrush(Color.FromRgb(0xEE, 0xFF, 0xEE));
                    Canvas.SetLeft(peak, x);
                    Canvas.SetTop(peak, Math.Max(0, peakY));
                    SpectrumCanvas.Children.Add(peak);
                }

                // A faint block 40% as tall as the bar, drawn over the bar's lower part.
                if (style == "mirror")
                {
                    System.Windows.Shapes.Rectangle mir = new System.Windows.Shapes.Rectangle();
                    mir.Width = bw;
                    mir.Height = bh * 0.4;
                    mir.Fill = new SolidColorBrush(Color.FromArgb(50, 0x00, 0xFF, 0xB4));
                    Canvas.SetLeft(mir, x);
                    Canvas.SetTop(mir, h - bh * 0.4 - 2);
                    SpectrumCanvas.Children.Add(mir);
                }
            }
        }

        /// <summary>
        /// Escape is swallowed while the license gate pins its overlay; otherwise it closes
        /// settings, then the license overlay, and only then asks to quit. The letter keys and "]"
        /// without modifiers are shortcuts for the matching buttons, and O makes a word
        /// immediately.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    if (licenseHardGate && LicenseOverlay != null && LicenseOverlay.Visibility == Visibility.Visible)
                    {
                        e.Handled = true;
                        break;
                    }
                    if (SettingsOverlay != null && SettingsOverlay.Visibility == Visibility.Visible)
                    {
                        ToggleSettings(false);
                    }
                    else if (LicenseOverlay != null && LicenseOverlay.Visibility == Visibility.Visible)
                    {
                        ShowLicenseScreen(false);
                    }
                    else
                    {
                        Quit_Click(sender, e);
                    }
                    e.Handled = true;
                    break;
                case Key.S:
                    ToggleSettings(SettingsOverlay.Visibility != Visibility.Visible);
                    e.Handled = true;
                    break;
                case Key.R:
                    Record_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.O:
                    Ovilus_GenerateInternal();
                    e.Handled = true;
                    break;
                case Key.F:
                    ToggleFullscreen();
                    e.Handled = true;
                    break;
                case Key.M:
                    Mirror_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.C:
                    Snap_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.Q:
                    Quit_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.OemCloseBrackets:
                    if (Keyboard.Modifiers == ModifierKeys.None)
                    {
                        SpectrumStyle_Click(sender, e);
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// License text is refreshed first so the settings panel shows the current state.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            RefreshLicenseUi();
            ToggleSettings(SettingsOverlay.Visibility != Visibility.Visible);
        }

        private void SettingsClose_Click(object sender, RoutedEventArgs e)
        {
            ToggleSettings(false);
        }

        private void SettingsOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ToggleSettings(false);
            e.Handled = true;
        }

        /// <summary>
        /// Marking the click handled stops it bubbling to the overlay's handler, which would close
        /// settings.
        /// </summary>
        private void SettingsPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void ToggleSettings(bool show)
        {
            if (SettingsOverlay == null)
            {
                return;
            }

            UpdateSpectrumLabel();
            SettingsOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

            if (show)
            {
                Log("Settings opened");
            }
            else
            {
                RefreshCameraStatus();
            }
        }

        private void SpectrumStyle_Click(object sender, RoutedEventArgs e)
        {
            spectrum.CycleStyle();
            UpdateSpectrumLabel();
            SetStatus("Spectrum: " + spectrum.StyleLabel);
            SaveSettingsNow();
        }

        private void MicGainUp_Click(object sender, RoutedEventArgs e)
        {
            AdjustMicGain(0.5f);
        }

        private void MicGainDown_Click(object sender, RoutedEventArgs e)
        {
            AdjustMicGain(-0.5f);
        }

        /// <summary>
        /// Kept between 1 and 10 in steps of 0.5; for example, 9.8 + 0.5 becomes 10.
        /// </summary>
        private void AdjustMicGain(float delta)
        {
            float g = spectrum.MicGain + delta;
            if (g < 1f)
            {
                g = 1f;
            }
            if (g > 10f)
            {
                g = 10f;
            }
            spectrum.MicGain = g;
            UpdateSpectrumLabel();
            SetStatus("Mic gain x" + g.ToString("0.0"));
            SaveSettingsNow();
        }

        private void Mirror_Click(object sender, RoutedEventArgs e)
        {
            mirrorEnabled = !mirrorEnabled;
            ApplyMirrorTransform();
            RefreshSettingsButtons();
            SetStatus(mirrorEnabled ? "Mirror on" : "Mirror off");
            SaveSettingsNow();
        }

        private void SpectrumToggle_Click(object sender, RoutedEventArgs e)
        {
            spectrumEnabled = !spectrumEnabled;
            ApplySpectrumEnabled();
            RefreshSettingsButtons();
            SetStatus(spectrumEnabled ? "Spectrum on" : "Spectrum off");
            SaveSettingsNow();
        }

        private void DrakeVoxToggle_Click(object sender, RoutedEventArgs e)
        {
            drakeVoxEnabled = !drakeVoxEnabled;
            ApplyDrakeVoxEnabled();
            RefreshSettingsButtons();
            SetStatus(drakeVoxEnabled ? "DrakeVox on" : "DrakeVox off");
            SaveSettingsNow();
        }

        private void DrakeVoxDetect_Click(object sender, RoutedEventArgs e)
        {
            drakeVoxOnDetect = !drakeVoxOnDetect;
            RefreshSettingsButtons();
            SetStatus(drakeVoxOnDetect ? "DrakeVox on detect: on" : "DrakeVox on detect: off");
            SaveSettingsNow();
        }

        /// <summary>
        /// Stays between 1 and 6; the status and save still run at the limit.
        /// </summary>
        private void PlayersUp_Click(object sender, RoutedEventArgs e)
        {
            if (maxPlayers < 6)
            {
                maxPlayers++;
            }
            RefreshSettingsButtons();
            SetStatus("Pose: " + maxPlayers);
            SaveSettingsNow();
        }

        private void PlayersDown_Click(object sender, RoutedEventArgs e)
        {
            if (maxPlayers > 1)
            {
                maxPlayers--;
            }
            RefreshSettingsButtons();
            SetStatus("Pose: " + maxPlayers);
            SaveSettingsNow();
        }

        /// <summary>
        /// Stays between 25 and 95; a click at 95 leaves it unchanged.
        /// </summary>
        private void SensitivityUp_Click(object sender, RoutedEventArgs e)
        {
            if (sensitivityPercent < 95)
            {
                sensitivityPercent += 5;
            }
            RefreshSettingsButtons();
            SetStatus("Confidence: " + sensitivityPercent + "%");
            SaveSettingsNow();
        }

        private void SensitivityDown_Click(object sender, RoutedEventArgs e)
        {
            if (sensitivityPercent > 25)
            {
                sensitivityPercent -= 5;
            }
            RefreshSettingsButtons();
            SetStatus("Confidence: " + sensitivityPercent + "%");
            SaveSettingsNow();
        }

        private void BrightnessUp_Click(object sender, RoutedEventArgs e)
        {
            AdjustBrightness(5);
        }

        private void BrightnessDown_Click(object sender, RoutedEventArgs e)
        {
            AdjustBrightness(-5);
        }

        /// <summary>
        /// Hides the brightness controls when the display cannot be read. The step starts from the
        /// saved value, or the live one if none was saved, is clamped to 0 to 100 and rounded to
        /// the nearest 5: for example, 43 + 5 = 48 becomes 50, and 47 - 5 = 42 becomes 40. The
        /// value is kept and saved only if setting it succeeds.
        /// </summary>
        private void AdjustBrightness(int delta)
        {
            int cur;
            if (!DisplayBrightness.TryGet(out cur))
            {
                if (BrightnessPanel != null)
                {
                    BrightnessPanel.Visibility = Visibility.Collapsed;
                }
                return;
            }
            int from = brightnessPercent;
            if (from < 0)
            {
                from = cur;
            }
            int next = from + delta;
            if (next < 0)
            {
                next = 0;
            }
            if (next > 100)
            {
                next = 100;
            }
            next = ((next + 2) / 5) * 5;
            if (next > 100)
            {
                next = 100;
            }
            if (DisplayBrightness.TrySet(next))
            {
                brightnessPercent = next;
                RefreshSettingsButtons();
                SetStatus("Brightness: " + next + "%");
                SaveSettingsNow();
            }
            else
            {
                RefreshSettingsButtons();
                SetStatus("Brightness not available on this display");
                Log("Brightness set failed: " + (DisplayBrightness.LastError ?? "unknown"));
            }
        }

        /// <summary>
        /// ApplySettings with saveAfter true also restarts the capture folder probe and writes the
        /// defaults out.
        /// </summary>
        private void Defaults_Click(object sender, RoutedEventArgs e)
        {
            ApplySettings(AppSettings.CreateDefaults(), true);
            Log("Settings restored to defaults and saved");
            SetStatus("Defaults restored");
        }

        private void QuitOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (QuitOverlay != null)
            {
                QuitOverlay.Visibility = Visibility.Collapsed;
            }
            e.Handled = true;
        }

        private void QuitCancel_Click(object sender, RoutedEventArgs e)
        {
            if (QuitOverlay != null)
            {
                QuitOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private void QuitConfirm_Click(object sender, RoutedEventArgs e)
        {
            ExitFieldSession(false);
        }

        private void QuitShutdown_Click(object sender, RoutedEventArgs e)
        {
            ExitFieldSession(true);
        }

        /// <summary>
        /// Stops and finalizes any recording and saves settings before the optional shutdown
        /// request, then closes the window; Window_Closing then saves settings again.
        /// </summary>
        private void ExitFieldSession(bool shutdownPc)
        {
            if (isRecording)
            {
                StopRecordingInternal(true);
            }
            SaveSettingsNow();
            if (shutdownPc)
            {
                Log("Quit → Shutdown requested");
                RequestWindowsShutdown();
            }
            Close();
        }

        /// <summary>
        /// shutdown.exe with /s powers off, /t 5 waits five seconds, /f closes running apps without
        /// prompting, and /c sets the message shown. If the process cannot start, only the app
        /// closes.
        /// </summary>
        private void RequestWindowsShutdown()
        {
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                psi.FileName = "shutdown.exe";
                psi.Arguments = "/s /t 5 /f /c \"TM DRAKE SLS — field session ended\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                System.Diagnostics.Process.Start(psi);
                SetStatus("Shutting down…");
            }
            catch (Exception ex)
            {
                Log("Windows shutdown request failed: " + ex.Message);
                SetStatus("Could not shut down — quit app only");
            }
        }

        /// <summary>
        /// The save folder is stored only when the user picked one, so an automatically detected
        /// folder is detected again on the next start.
        /// </summary>
        private AppSettings CaptureSettings()
        {
            return new AppSettings
            {
                SpectrumEnabled = spectrumEnabled,
                SpectrumStyle = spectrum.StyleId,
                MicGain = spectrum.MicGain,
                DrakeVoxEnabled = drakeVoxEnabled,
                DrakeVoxOnDetect = drakeVoxOnDetect,
                DrakeVoxTtsEnabled = drakeVoxTtsEnabled,
                MirrorEnabled = mirrorEnabled,
                MaxPlayers = maxPlayers,
                SensitivityPercent = sensitivityPercent,
                BrightnessPercent = brightnessPercent,
                CapturesDirectory = SessionCapture.IsManualDirectory
                    ? SessionCapture.ConfiguredDirectory
                    : string.Empty
            };
        }

        /// <summary>
        /// Null input falls back to defaults, and Clamp runs before any value is used. At startup
        /// the capture folder is only prepared; restoring defaults clears the probe guard and
        /// probes again. The visible effects are then applied.
        /// </summary>
        private void ApplySettings(AppSettings s, bool saveAfter)
        {
            if (s == null)
            {
                s = AppSettings.CreateDefaults();
            }
            s.Clamp();

            spectrumEnabled = s.SpectrumEnabled;
            spectrum.SetStyle(s.SpectrumStyle);
            spectrum.MicGain = (float)s.MicGain;
            drakeVoxEnabled = s.DrakeVoxEnabled;
            drakeVoxOnDetect = s.DrakeVoxOnDetect;
            drakeVoxTtsEnabled = s.DrakeVoxTtsEnabled;
            mirrorEnabled = s.MirrorEnabled;
            maxPlayers = s.MaxPlayers;
            sensitivityPercent = s.SensitivityPercent;
            brightnessPercent = s.BrightnessPercent;
            SessionCapture.NotePreferredDirectory(
                string.IsNullOrWhiteSpace(s.CapturesDirectory) ? null : s.CapturesDirectory);
            if (!saveAfter)
            {
                SessionCapture.PrepareStartup();
            }
            else
            {
                SessionCapture.ClearProbeGuard();
                SessionCapture.PrepareStartup();
                SessionCapture.BeginProbe();
            }

            ApplyMirrorTransform();
            ApplySpectrumEnabled();
            ApplyDrakeVoxEnabled();
            ApplyBrightnessSetting(false);
            RefreshSettingsButtons();
            UpdateSpectrumLabel();
            RefreshCaptureCount();
            if (saveAfter)
            {
                SaveSettingsNow();
            }
        }

        /// <summary>
        /// -1 means the user never set brightness, so the display is left alone, and a display that
        /// cannot be read is skipped. Startup passes false, so failures there are silent.
        /// </summary>
        private void ApplyBrightnessSetting(bool logIfFail)
        {
            if (brightnessPercent < 0)
            {
                return;
            }
            int cur;
            if (!DisplayBrightness.TryGet(out cur))
            {
                return;
            }
            if (!DisplayBrightness.TrySet(brightnessPercent) && logIfFail)
            {
                Log("Brightness apply failed: " + (DisplayBrightness.LastError ?? "unsupported"));
            }
        }

        /// <summary>
        /// Skipped while recording.
        /// </summary>
        private void MediaWatchTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (isRecording)
                {
                    return;
                }
                SessionCapture.KickMediaWatch();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Errors go to the log and are not thrown, so the click handlers that call this never fail
        /// on a save.
        /// </summary>
        private void SaveSettingsNow()
        {
            try
            {
                CaptureSettings().Save();
            }
            catch (Exception ex)
            {
                Log("Settings save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Brightness controls show only when the display can be read; the label shows the saved
        /// level, or the live one while none is saved.
        /// </summary>
        private void RefreshSettingsButtons()
        {
            if (BtnMirror != null)
            {
                BtnMirror.Content = mirrorEnabled ? "Mirror: On" : "Mirror: Off";
            }
            if (BtnSpectrum != null)
            {
                BtnSpectrum.Content = spectrumEnabled ? "Spectrum: On" : "Spectrum: Off";
            }
            if (BtnDrakeVox != null)
            {
                BtnDrakeVox.Content = drakeVoxEnabled ? "DrakeVox: On" : "DrakeVox: Off";
            }
            if (BtnDrakeVoxDetect != null)
            {
                BtnDrakeVoxDetect.Content = drakeVoxOnDetect ? "On detect: On" : "On detect: Off";
            }
            if (LblPlayers != null)
            {
                LblPlayers.Text = "Max: " + maxPlayers + " (skeletons shown / considered)";
            }
            if (LblSensitivity != null)
            {
                LblSensitivity.Text = sensitivityPercent + "% (stricter = higher)";
            }
            int cur;
            bool okBright = DisplayBrightness.TryGet(out cur);
            if (BrightnessPanel != null)
            {
                BrightnessPanel.Visibility = okBright ? Visibility.Visible : Visibility.Collapsed;
            }
            if (okBright && LblBrightness != null)
            {
                int shown = brightnessPercent >= 0 ? brightnessPercent : cur;
                LblBrightness.Text = "Brightness: " + shown + "%";
            }
            RefreshCapturesPathLabel();
            UpdateSpectrumLabel();
        }

        /// <summary>
        /// Tags other than "checking", "manual" and "removable" show the path as local.
        /// </summary>
        private void RefreshCapturesPathLabel()
        {
            if (LblCapturesPath == null)
            {
                return;
            }
            string path = SessionCapture.CapturesDirectory;
            string tag = SessionCapture.SourceLabel;
            if (tag == "checking")
            {
                LblCapturesPath.Text = "Checking save folder…";
            }
            else if (tag == "manual")
            {
                LblCapturesPath.Text = "Manual: " + path;
            }
            else if (tag == "removable")
            {
                LblCapturesPath.Text = "USB/SD: " + path;
            }
            else
            {
                LblCapturesPath.Text = "Local: " + path;
            }
        }

        private void ApplyMirrorTransform()
        {
            if (DepthViewer != null)
            {
                DepthViewer.FlipHorizontally = mirrorEnabled;
            }
            if (IrViewer != null)
            {
                IrViewer.FlipHorizontally = mirrorEnabled;
            }
            if (DepthSkeleton != null)
            {
                DepthSkeleton.FlipHorizontally = mirrorEnabled;
            }
            if (IrSkeleton != null)
            {
                IrSkeleton.FlipHorizontally = mirrorEnabled;
            }
        }

        private void ApplySpectrumEnabled()
        {
            if (SpectrumHost != null)
            {
                SpectrumHost.Visibility = spectrumEnabled ? Visibility.Visible : Visibility.Collapsed;
            }
            if (SpectrumRowDef != null)
            {
                SpectrumRowDef.Height = spectrumEnabled ? new GridLength(80) : new GridLength(0);
            }
        }

        /// <summary>
        /// Shows or hides the word panel and starts or stops the timer, leaving its current
        /// interval as is.
        /// </summary>
        private void ApplyDrakeVoxEnabled()
        {
            if (DrakeVoxPanel != null)
            {
                DrakeVoxPanel.Visibility = drakeVoxEnabled ? Visibility.Visible : Visibility.Collapsed;
            }
            if (ovilusTimer != null)
            {
                if (drakeVoxEnabled)
                {
                    if (!ovilusTimer.Enabled)
                    {
                        ovilusTimer.Start();
                    }
                }
                else
                {
                    ovilusTimer.Stop();
                }
            }
        }

        /// <summary>
        /// captureCount is reloaded from SessionCapture's cached count on each call, and the
        /// indicator shows that value.
        /// </summary>
        private void RefreshCaptureCount()
        {
            captureCount = SessionCapture.CachedFileCount;
            if (CapturesIndicator != null)
            {
                CapturesIndicator.Text = "Captures: " + captureCount;
            }
        }

        /// <summary>
        /// May be raised off the UI thread, so it re-posts itself to the dispatcher; a null result
        /// or a closing dispatcher is ignored.
        /// </summary>
        private void OnCapturesProbeFinished(SessionCapture.ProbeResult result)
        {
            if (result == null || Dispatcher.HasShutdownStarted)
            {
                return;
            }
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)delegate { OnCapturesProbeFinished(result); });
                return;
            }
            try
            {
                RefreshCapturesPathLabel();
                RefreshCaptureCount();
                RefreshAboutLabel();
                if (!string.IsNullOrEmpty(result.Note))
                {
                    Log(result.Note);
                }
                if (!string.IsNullOrEmpty(result.Directory))
                {
                    Log("Captures: " + result.SourceLabel + " → " + result.Directory);
                }
            }
            catch (Exception ex)
            {
                App.LogException("CapturesProbeUi", ex);
            }
        }

        /// <summary>
        /// Lists version, build kind, license summary, settings path, capture folder and recording
        /// notes for the settings panel.
        /// </summary>
        private void RefreshAboutLabel()
        {
            if (LblAbout == null)
            {
                return;
            }
            LicenseService.LicenseStatus st = LicenseService.Evaluate();
            string buildLine = LicenseService.IsPublicLicensedBuild
                ? "Public (trial + offline key)"
                : "Private field (unlocked)";
            LblAbout.Text = AppDisplayName + " " + GetAppVersionString() + Environment.NewLine +
                "Kinect v1 field app · depth + SLS · IR PiP · spectrum · DrakeVox" + Environment.NewLine +
                "Build: " + buildLine + Environment.NewLine +
                "License: " + st.Summary + Environment.NewLine +
                "EULA / notices: {app}\\Legal or shop.example/legal/" + Environment.NewLine +
                "Third parties: Kinect Runtime (Microsoft), FFmpeg, .NET — see NOTICE.txt" + Environment.NewLine +
                "Settings: " + AppSettings.SettingsPath + Environment.NewLine +
                "Captures: " + SessionCapture.CapturesDirectory + Environment.NewLine +
                "Record: 15 FPS · mic + DrakeVox audio · MP4 if ffmpeg (else AVI+WAV) · docs/RECORDING.md" + Environment.NewLine +
                "Autostart: --autostart · quit shuts down PC · retail: shop.example";
        }

        /// <summary>
        /// Sets licenseHardGate from the current evaluation. When gated, the close button is
        /// hidden, the hint and store label are shown, and the summary goes to the status line; the
        /// buy button also shows on public builds.
        /// </summary>
        private void RefreshLicenseUi()
        {
            LicenseService.LicenseStatus st = LicenseService.Evaluate();
            string detail = st.Summary + Environment.NewLine + st.Detail;
            if (LblLicense != null)
            {
                LblLicense.Text = detail;
            }
            if (LblLicenseSummary != null)
            {
                LblLicenseSummary.Text = st.Summary;
            }
            if (BtnLicense != null)
            {
                BtnLicense.Content = st.IsAllowed ? "License…" : "License… (required)";
            }
            bool gate = !st.IsAllowed;
            licenseHardGate = gate;
            if (LblLicenseTitle != null)
            {
                LblLicenseTitle.Text = gate ? "Trial ended" : "License";
            }
            if (LblLicenseGateHint != null)
            {
                LblLicenseGateHint.Visibility = gate ? Visibility.Visible : Visibility.Collapsed;
            }
            if (BtnLicenseClose != null)
            {
                BtnLicenseClose.Visibility = gate ? Visibility.Collapsed : Visibility.Visible;
            }
            if (BtnLicenseBuy != null)
            {
                BtnLicenseBuy.Visibility = gate || LicenseService.IsPublicLicensedBuild
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            if (LblLicenseStore != null)
            {
                LblLicenseStore.Visibility = gate ? Visibility.Visible : Visibility.Collapsed;
            }
            if (gate)
            {
                SetStatus(st.Summary);
            }
        }

        /// <summary>
        /// When the license is allowed this only refreshes the UI and clears the gate. Otherwise it
        /// stops the field session and pins the license overlay, and forceUi only decides whether
        /// the gate is logged.
        /// </summary>
        private void ApplyLicenseGate(bool forceUi)
        {
            LicenseService.LicenseStatus st = LicenseService.Evaluate();
            RefreshLicenseUi();
            if (st.IsAllowed)
            {
                licenseHardGate = false;
                return;
            }

            licenseHardGate = true;
            StopFieldForLicenseGate();
            ShowLicenseScreen(true);
            SetStatus(st.Summary);
            if (forceUi)
            {
                Log("License gate: " + st.Summary);
            }
        }

        /// <summary>
        /// Each step has its own try so one failure does not skip the rest. The sensor property is
        /// cleared before the sensor is stopped so the change callback detaches it first.
        /// </summary>
        private void StopFieldForLicenseGate()
        {
            try
            {
                if (isRecording)
                {
                    StopRecordingInternal(false);
                }
            }
            catch
            {
                // ignore
            }
            try
            {
                if (ovilusTimer != null)
                {
                    ovilusTimer.Stop();
                }
            }
            catch
            {
                // ignore
            }
            try
            {
                KinectSensor sensor = KinectSensor;
                KinectSensor = null;
                if (sensor != null)
                {
                    try { sensor.Stop(); } catch { }
                }
            }
            catch
            {
                // ignore
            }
            try
            {
                if (SettingsOverlay != null)
                {
                    SettingsOverlay.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                // ignore
            }
        }

        private void LicenseOpen_Click(object sender, RoutedEventArgs e)
        {
            ShowLicenseScreen(true);
        }

        private void LicenseClose_Click(object sender, RoutedEventArgs e)
        {
            if (licenseHardGate)
            {
                return;
            }
            ShowLicenseScreen(false);
        }

        /// <summary>
        /// Opens the store page through the shell; if that fails the status line asks the user to
        /// open it in a browser.
        /// </summary>
        private void LicenseBuy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                psi.FileName = "https://shop.example/";
                psi.UseShellExecute = true;
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                Log("Open store failed: " + ex.Message);
                SetStatus("Open https://shop.example/ in a browser");
            }
        }

        private void LicenseOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (licenseHardGate)
            {
                e.Handled = true;
                return;
            }
            ShowLicenseScreen(false);
            e.Handled = true;
        }

        /// <summary>
        /// Showing refreshes the license text and focuses the key box, clearing it only when not
        /// gated. Hiding is refused while the gate is on.
        /// </summary>
        private void ShowLicenseScreen(bool show)
        {
            if (LicenseOverlay == null)
            {
                return;
            }
            if (show)
            {
                RefreshLicenseUi();
                if (TxtLicenseKey != null && !licenseHardGate)
                {
                    TxtLicenseKey.Text = string.Empty;
                }
                LicenseOverlay.Visibility = Visibility.Visible;
                if (TxtLicenseKey != null)
                {
                    TxtLicenseKey.Focus();
                }
            }
            else
            {
                if (licenseHardGate)
                {
                    return;
                }
                LicenseOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// After a successful activation that makes the license valid, the gate is cleared, the
        /// overlay closed and TryAttachSensor called to bring the camera back. A failure leaves the
        /// key in the box and reapplies the gate if the license is still not valid.
        /// </summary>
        private void LicenseActivate_Click(object sender, RoutedEventArgs e)
        {
            string msg;
            string key = TxtLicenseKey != null ? TxtLicenseKey.Text : string.Empty;
            if (LicenseService.TryActivate(key, out msg))
            {
                Log("License: " + msg);
                SetStatus(msg);
                if (TxtLicenseKey != null)
                {
                    TxtLicenseKey.Text = string.Empty;
                }
                RefreshLicenseUi();
                RefreshAboutLabel();
                if (LicenseService.Evaluate().IsAllowed)
                {
                    licenseHardGate = false;
                    ShowLicenseScreen(false);
                    TryAttachSensor();
                    Log("License gate cleared — field live may resume");
                }
            }
            else
            {
                Log("License activate failed: " + msg);
                SetStatus(msg);
                RefreshLicenseUi();
                RefreshAboutLabel();
                if (!LicenseService.Evaluate().IsAllowed)
                {
                    ApplyLicenseGate(true);
                }
            }
        }

        /// <summary>
        /// ApplyLicenseGate then stops the field session and pins the overlay if clearing the key
        /// leaves no valid license.
        /// </summary>
        private void LicenseClear_Click(object sender, RoutedEventArgs e)
        {
            LicenseService.ClearActivation();
            Log("License key cleared");
            SetStatus("License key cleared");
            if (TxtLicenseKey != null)
            {
                TxtLicenseKey.Text = string.Empty;
            }
            RefreshLicenseUi();
            RefreshAboutLabel();
            ApplyLicenseGate(true);
        }

        /// <summary>
        /// Prefers the informational version attribute, then the assembly version, and falls back
        /// to "1.0" when neither is available or reading fails.
        /// </summary>
        private static string GetAppVersionString()
        {
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                object[] attrs = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false);
                if (attrs != null && attrs.Length > 0)
                {
                    return ((System.Reflection.AssemblyInformationalVersionAttribute)attrs[0]).InformationalVersion;
                }
                if (asm.GetName().Version != null)
                {
                    return asm.GetName().Version.ToString();
                }
                return "1.0";
            }
            catch
            {
                return "1.0";
            }
        }

        /// <summary>
        /// Refused while recording. Otherwise it counts capture files and opens a confirmation
        /// overlay, or one that says nothing was found.
        /// </summary>
        private void ClearCaptures_Click(object sender, RoutedEventArgs e)
        {
            if (isRecording)
            {
                SetStatus("Stop recording before clearing captures");
                Log("Clear captures blocked — recording in progress");
                return;
            }
            int count = SessionCapture.CountCaptureFiles();
            string folder = SessionCapture.CapturesDirectory;
            if (ClearCapturesDetail != null)
            {
                ClearCapturesDetail.Text = count < 1
                    ? "No snaps or recordings found in:" + Environment.NewLine + folder
                    : "Delete " + count + " file(s) in the current save folder?" + Environment.NewLine +
                      folder + Environment.NewLine + Environment.NewLine +
                      "Snaps and recordings only — this cannot be undone.";
            }
            if (ClearCapturesOverlay != null)
            {
                ClearCapturesOverlay.Visibility = Visibility.Visible;
            }
        }

        private void ClearCapturesOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ClearCapturesOverlay != null)
            {
                ClearCapturesOverlay.Visibility = Visibility.Collapsed;
            }
            e.Handled = true;
        }

        private void ClearCapturesCancel_Click(object sender, RoutedEventArgs e)
        {
            if (ClearCapturesOverlay != null)
            {
                ClearCapturesOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Recording is checked again because it can start while the dialog is open. For example, 5
        /// deleted and 2 that could not be deleted give "Cleared 5 (2 locked)".
        /// </summary>
        private void ClearCapturesConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (ClearCapturesOverlay != null)
            {
                ClearCapturesOverlay.Visibility = Visibility.Collapsed;
            }
            if (isRecording)
            {
                SetStatus("Stop recording before clearing captures");
                return;
            }
            try
            {
                string folder;
                int locked;
                int deleted = SessionCapture.ClearCaptureFiles(out folder, out locked);
                RefreshCaptureCount();
                if (deleted < 1 && locked < 1)
                {
                    Log("Clear captures: nothing to delete in " + folder);
                    SetStatus("No captures to clear");
                }
                else if (locked > 0)
                {
                    Log("Clear captures: deleted " + deleted + ", failed " + locked + " → " + folder);
                    SetStatus("Cleared " + deleted + " (" + locked + " locked)");
                }
                else
                {
                    Log("Clear captures: deleted " + deleted + " → " + folder);
                    SetStatus("Cleared " + deleted + " capture(s)");
                }
            }
            catch (Exception ex)
            {
                Log("Clear captures failed: " + ex.Message);
                SetStatus("Clear captures failed");
            }
        }

        /// <summary>
        /// Topmost is dropped so the folder dialog is not hidden behind the fullscreen window, and
        /// restored in finally. The dialog is owned by this window's handle when one exists. A null
        /// from TryUseDirectory is reported as not writable and changes nothing; success saves
        /// settings so the manual folder persists.
        /// </summary>
        private void ChooseCapturesFolder_Click(object sender, RoutedEventArgs e)
        {
            bool wasTopmost = Topmost;
            try
            {
                Topmost = false;
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Choose folder for snaps and recordings (SD card, USB, or local).";
                    dlg.ShowNewFolderButton = true;
                    try
                    {
                        string cur = SessionCapture.CapturesDirectory;
                        if (System.IO.Directory.Exists(cur))
                        {
                            dlg.SelectedPath = cur;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                    System.Windows.Interop.WindowInteropHelper helper = new System.Windows.Interop.WindowInteropHelper(this);
                    System.Windows.Forms.DialogResult dr = helper.Handle != IntPtr.Zero
                        ? dlg.ShowDialog(new Win32Window(helper.Handle))
                        : dlg.ShowDialog();
                    if (dr != System.Windows.Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath))
                    {
                        return;
                    }
                    SetStatus("Checking folder…");
                    string chosen = SessionCapture.TryUseDirectory(dlg.SelectedPath, 15000);
                    if (chosen == null)
                    {
                        Log("Captures folder not writable: " + dlg.SelectedPath);
                        SetStatus("Folder not writable — pick another");
                        return;
                    }
                    SaveSettingsNow();
                    RefreshCapturesPathLabel();
                    RefreshCaptureCount();
                    Log("Captures save folder → " + chosen);
                    SetStatus("Save folder set");
                }
            }
            catch (Exception ex)
            {
                Log("Choose folder failed: " + ex.Message);
                SetStatus("Choose folder failed: " + ex.Message);
            }
            finally
            {
                try
                {
                    Topmost = wasTopmost;
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Settings are hidden so they do not appear in the snap, the HUD clock and count are
        /// refreshed, and UpdateLayout applies both before the grid is rendered to a file; the
        /// panel is then shown again.
        /// </summary>
        private void Snap_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenseService.Evaluate().IsAllowed)
            {
                ApplyLicenseGate(true);
                return;
            }

            try
            {
                bool settingsOpen = SettingsOverlay != null
                    && SettingsOverlay.Visibility == Visibility.Visible;
                if (settingsOpen)
                {
                    SettingsOverlay.Visibility = Visibility.Collapsed;
                }

                RefreshDepthHudClock();
                RefreshDepthHudPeople();
                RootGrid.UpdateLayout();
                string path = SessionCapture.SnapWindow(RootGrid, null, null);
                captureCount++;
                RefreshCaptureCount();
                SetStatus("Snap → " + System.IO.Path.GetFileName(path));

                if (settingsOpen)
                {
                    SettingsOverlay.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                SetStatus("Snap failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Only starting a recording needs a valid license; stopping is always allowed.
        /// </summary>
        private void Record_Click(object sender, RoutedEventArgs e)
        {
            if (!isRecording && !LicenseService.Evaluate().IsAllowed)
            {
                ApplyLicenseGate(true);
                return;
            }

            if (isRecording)
            {
                StopRecordingInternal(true);
            }
            else
            {
                StartRecordingInternal();
            }
        }

        /// <summary>
        /// The capture path is held before the recorder starts, and any old recorder is disposed.
        /// The PCM sink is set before EnsureRunning so mic samples reach the recorder from the
        /// start. isRecording becomes true only after Start returns, and the catch releases the
        /// path and sink if anything throws.
        /// </summary>
        private void StartRecordingInternal()
        {
            try
            {
                SessionCapture.SetHoldPath(true);
                if (sessionRecorder != null)
                {
                    sessionRecorder.Dispose();
                }
                sessionRecorder = new SessionRecorder(RootGrid, SessionRecorder.DefaultFps);
                sessionRecorder.GetBurnInLines = GetDepthBurnInLines;
                spectrum.SetPcmSink(OnRecordingPcm);
                spectrum.EnsureRunning();
                string path = sessionRecorder.Start();
                isRecording = true;
                if (RecordButton != null)
                {
                    RecordButton.Content = "Stop";
                }
                if (recUiTimer != null)
                {
                    recUiTimer.Start();
                }
                UpdateRecBadge();
                Log("Record start → " + path);
                if (!string.IsNullOrEmpty(sessionRecorder.EncoderNote))
                {
                    Log(sessionRecorder.EncoderNote);
                }
                Log("Record audio: mic via " + (spectrum.CaptureMode ?? "none")
                    + " · DrakeVox mixed when spoken (Windows has no full system loopback)");
                SetStatus("REC " + sessionRecorder.FormatLabel + " · " + System.IO.Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                isRecording = false;
                SessionCapture.SetHoldPath(false);
                try
                {
                    spectrum.SetPcmSink(null);
                }
                catch
                {
                    // ignore
                }
                App.LogException("RecordStart", ex);
                Log("Record start failed: " + ex.Message);
                SetStatus("Record failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the field once into a local, so a stop that clears sessionRecorder at the same
        /// moment cannot cause a null reference between the check and the push.
        /// </summary>
        private void OnRecordingPcm(float[] samples, int count, int sampleRateHz)
        {
            SessionRecorder rec = sessionRecorder;
            if (rec != null && rec.IsRecording)
            {
                rec.PushMicPcm(samples, count, sampleRateHz);
            }
        }

        /// <summary>
        /// Also safe when nothing is recording. The PCM sink is cleared first so no samples arrive
        /// while the recorder stops, and FrameCount is read before Stop. A new capture is announced
        /// only when a file path came back. log false is used on window close and by the license
        /// gate.
        /// </summary>
        private void StopRecordingInternal(bool log)
        {
            try
            {
                if (recUiTimer != null)
                {
                    recUiTimer.Stop();
                }
                string path = null;
                int frames = 0;
                string micNote = null;
                try
                {
                    spectrum.SetPcmSink(null);
                }
                catch
                {
                    // ignore
                }
                if (sessionRecorder != null)
                {
                    frames = sessionRecorder.FrameCount;
                    path = sessionRecorder.Stop();
                    micNote = sessionRecorder.AudioNote;
                    sessionRecorder.Dispose();
                    sessionRecorder = null;
                }
                isRecording = false;
                if (RecordButton != null)
                {
                    RecordButton.Content = "Record";
                }
                UpdateRecBadge();
                if (!string.IsNullOrEmpty(path))
                {
                    SessionCapture.NotifyCaptureAdded();
                }
                SessionCapture.SetHoldPath(false);
                RefreshCaptureCount();
                if (log && !string.IsNullOrEmpty(path))
                {
                    Log("Record stop → " + path + " (" + frames + " frames)");
                    if (!string.IsNullOrEmpty(micNote))
                    {
                        Log(micNote);
                    }
                    SetStatus("Saved " + System.IO.Path.GetFileName(path));
                }
            }
            catch (Exception ex)
            {
                isRecording = false;
                SessionCapture.SetHoldPath(false);
                try
                {
                    spectrum.SetPcmSink(null);
                }
                catch
                {
                    // ignore
                }
                App.LogException("RecordStop", ex);
                if (log)
                {
                    Log("Record stop failed: " + ex.Message);
                }
            }
        }

        private void RecUiTimer_Tick(object sender, EventArgs e)
        {
            UpdateRecBadge();
        }

        /// <summary>
        /// Minutes are total minutes, not wrapped at an hour: 75 s shows "01:15" and 65 min 5 s
        /// shows "65:05".
        /// </summary>
        private void UpdateRecBadge()
        {
            if (RecBadge == null)
            {
                return;
            }
            if (!isRecording || sessionRecorder == null)
            {
                RecBadge.Text = string.Empty;
                return;
            }
            TimeSpan t = sessionRecorder.Elapsed;
            RecBadge.Text = "● REC " + ((int)t.TotalMinutes).ToString("00") + ":" + t.Seconds.ToString("00");
        }

        /// <summary>
        /// Without the quit overlay the app exits directly, without a shutdown.
        /// </summary>
        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            if (QuitOverlay != null)
            {
                ConfigureQuitDialogForLaunchMode();
                QuitOverlay.Visibility = Visibility.Visible;
                return;
            }
            ExitFieldSession(false);
        }

        /// <summary>
        /// The Shutdown button and its hint appear only when the app was launched with --autostart.
        /// </summary>
        private void ConfigureQuitDialogForLaunchMode()
        {
            if (QuitTitle != null)
            {
                QuitTitle.Text = "Quit " + AppDisplayName + "?";
            }
            if (QuitDetail != null)
            {
                QuitDetail.Text = launchedFromAutostart
                    ? "Started at login. Choose Quit (app only) or Shutdown (power off)."
                    : "Close the field app. Windows stays on.";
            }
            if (QuitConfirmButton != null)
            {
                QuitConfirmButton.Content = "Quit";
            }
            if (QuitShutdownButton != null)
            {
                QuitShutdownButton.Visibility = launchedFromAutostart ? Visibility.Visible : Visibility.Collapsed;
            }
            if (QuitAutostartHint != null)
            {
                QuitAutostartHint.Visibility = launchedFromAutostart ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Entering fullscreen removes the border before maximizing and pins the window on top;
        /// leaving drops Topmost first, then restores a bordered normal window.
        /// </summary>
        private void ToggleFullscreen()
        {
            isFullscreen = !isFullscreen;
            if (isFullscreen)
            {
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
                Topmost = true;
            }
            else
            {
                Topmost = false;
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.SingleBorderWindow;
            }
            SetStatus(isFullscreen ? "Fullscreen" : "Windowed");
        }

        /// <summary>
        /// Must run on the UI thread, since it writes controls. It picks a word, keeps the 12
        /// newest in the history, speaks it, and reschedules the timer, so the next automatic word
        /// comes 5 to just under 15 minutes after this one whether it came from the timer, a key or
        /// a detection.
        /// </summary>
        private void Ovilus_GenerateInternal()
        {
            if (!drakeVoxEnabled)
            {
                return;
            }
            if (OvilusWord == null || OvilusHistory == null)
            {
                return;
            }
            if (drakeVoxWords == null || drakeVoxWords.Count == 0)
            {
                return;
            }

            string generatedWord = drakeVoxWords[random.Next(drakeVoxWords.Count)];
            OvilusWord.Text = generatedWord;

            OvilusHistory.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + generatedWord);
            while (OvilusHistory.Items.Count > 12)
            {
                OvilusHistory.Items.RemoveAt(OvilusHistory.Items.Count - 1);
            }

            SpeakDrakeVox(generatedWord);
            // random.Next(600000) returns 0 to 599999, so the interval is 300000 to 899999 ms.
            ovilusTimer.Interval = 5 * 60 * 1000 + random.Next(10 * 60 * 1000);
            ovilusTimer.Start();

            string ttsNote = tts != null ? "TTS" : "no TTS voice";
            SetStatusQuiet("DrakeVox: " + generatedWord + " (" + ttsNote + ")");
            Log("DrakeVox: " + generatedWord + " (" + ttsNote + ")");
        }

        /// <summary>
        /// Wraps the WPF window's native handle so the WinForms folder dialog can use it as its
        /// owner.
        /// </summary>
        private sealed class Win32Window : System.Windows.Forms.IWin32Window
        {
            private readonly IntPtr handle;

            public Win32Window(IntPtr handle)
            {
                this.handle = handle;
            }

            public IntPtr Handle { get { return handle; } }
        }
    }
}
