/*
 * Starts the WPF application in one of three modes chosen from command-line flags: a probe mode
 * that runs SessionCapture.RunProbeProcess and exits with its result, an explorer mode that shows
 * MainWindow, and a default mode. The default mode first shows a full-screen cover window, then a
 * maximized borderless KinectWindow. The cover closes once the main window has loaded, or after
 * four seconds, whichever comes first; CloseBootCover clears the field, so the second call does
 * nothing. Unhandled exceptions are appended to two log files under local application data, and
 * dispatcher exceptions are marked handled so the app keeps running.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Startup cover window; null once closed, which lets CloseBootCover run any number of
        /// times.
        /// </summary>
        private Window bootCover;

        public App()
        {
            // Both hooks are attached in the constructor, so they are in place before
            // Application_Startup runs.
            this.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogException("Dispatcher", e.Exception);
            // Marking the exception handled keeps the dispatcher loop running instead of ending
            // the process; the empty catch stops a failing message box from throwing out of the
            // handler.
            e.Handled = true;
            try
            {
                MessageBox.Show(
                    "TM DRAKE SLS hit a problem but will keep trying.\n\n" + e.Exception.Message,
                    "TM DRAKE SLS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch
            {
            }
        }

        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Domain-level exceptions cannot be marked handled here, only logged; a non-Exception
            // ExceptionObject becomes null and is logged as "(null)".
            LogException("Domain", e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Writes the full exception with a round-trip timestamp to error.log and a one-line
        /// summary to session.log; any I/O failure is swallowed so logging never throws inside a
        /// handler.
        /// </summary>
        internal static void LogException(string source, Exception ex)
        {
            try
            {
                string dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TM Drake SLS");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(dir, "error.log"),
                    DateTime.Now.ToString("o") + " [" + source + "] " +
                    (ex != null ? ex.ToString() : "(null)") + "\r\n\r\n");
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(dir, "session.log"),
                    DateTime.Now.ToString("HH:mm:ss") + "  ERROR [" + source + "] " +
                    (ex != null ? ex.Message : "?") + Environment.NewLine);
            }
            catch
            {
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The flag may appear anywhere in the arguments and is matched case-insensitively; the
            // full argument array is passed on to the probe.
            if (e.Args != null && e.Args.Any(a => string.Equals(a, "--captures-probe", StringComparison.OrdinalIgnoreCase)))
            {
                int code;
                try
                {
                    code = SessionCapture.RunProbeProcess(e.Args);
                }
                catch (Exception ex)
                {
                    LogException("CapturesProbe", ex);
                    // A probe that throws exits with code 2.
                    code = 2;
                }

                // Environment.Exit ends the process here, so no window is created in probe mode.
                Environment.Exit(code);
            }

            // Explorer mode skips the cover window and the safety timer.
            if (e.Args != null && e.Args.Any(a => string.Equals(a, "--explorer", StringComparison.OrdinalIgnoreCase)))
            {
                var explorer = new MainWindow();
                MainWindow = explorer;
                explorer.Show();
                return;
            }

            try
            {
                bootCover = CreateBootCover();
                bootCover.Show();
                bootCover.Activate();
                // Flushes pending rendering so the cover is painted before KinectWindow
                // construction occupies the UI thread.
                DoEventsRender();

                var main = new KinectWindow
                {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    WindowState = WindowState.Maximized,
                    WindowStyle = WindowStyle.None,
                    Topmost = true,
                    Background = System.Windows.Media.Brushes.Black,
                    ShowInTaskbar = true
                };

                // WPF makes the first window created the MainWindow, which here is the cover; this
                // reassigns it to the real window.
                MainWindow = main;
                main.Loaded += delegate
                {
                    // Deferring to Loaded priority lets the main window finish layout before the
                    // cover disappears.
                    main.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate
                    {
                        try
                        {
                            main.Activate();
                            CloseBootCover();
                        }
                        catch (Exception ex)
                        {
                            LogException("BootCoverClose", ex);
                            // The cover is closed even if Activate throws.
                            CloseBootCover();
                        }
                    }));
                };

                main.Show();
                main.Activate();
                DoEventsRender();

                // Fallback in case Loaded never fires; if the cover is already gone, the tick is a
                // no-op, and the timer stops after its first tick.
                var safety = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                safety.Tick += delegate
                {
                    safety.Stop();
                    CloseBootCover();
                };
                safety.Start();
            }
            catch (Exception ex)
            {
                LogException("Startup", ex);
                CloseBootCover();
                MessageBox.Show(
                    "Could not start TM DRAKE SLS.\n\n" + ex.Message +
                    "\n\nSee %LocalAppData%\\TM Drake SLS\\error.log",
                    "TM DRAKE SLS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Ends the application with exit code 1.
                Shutdown(1);
            }
        }

        private void DoEventsRender()
        {
            try
            {
                // Invoking an empty delegate at Render priority blocks until queued work of higher
                // priority, including rendering, has run.
                this.Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills the screen with the splash image, cropped by UniformToFill, or shows fallback text
        /// when no image can be loaded.
        /// </summary>
        private static Window CreateBootCover()
        {
            var grid = new Grid { Background = System.Windows.Media.Brushes.Black };
            var img = TryLoadSplashImage();
            if (img != null)
            {
                grid.Children.Add(new System.Windows.Controls.Image
                {
                    Source = img,
                    Stretch = System.Windows.Media.Stretch.UniformToFill,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
            }
            else
            {
                grid.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "TM DRAKE SLS",
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x00, 0xFF, 0xB4)),
                    FontSize = 28,
                    FontWeight = System.Windows.FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
            }

            return new Window
            {
                Title = "TM DRAKE SLS",
                Content = grid,
                Background = System.Windows.Media.Brushes.Black,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                WindowState = WindowState.Maximized,
                Topmost = true,
                ShowInTaskbar = false,
                AllowsTransparency = false
            };
        }

        /// <summary>
        /// Tries three paths under the base directory in order, and the first existing file wins;
        /// otherwise it falls back to the pack resource, and returns null if that also fails.
        /// OnLoad reads the pixels at once, so the file is not held open, and Freeze makes the
        /// bitmap usable from any thread.
        /// </summary>
        internal static ImageSource TryLoadSplashImage()
        {
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var paths = new[]
                {
                    System.IO.Path.Combine(baseDir, "Images", "SplashPrimary.jpg"),
                    System.IO.Path.Combine(baseDir, "SplashPrimary.jpg"),
                    System.IO.Path.Combine(baseDir, "splash-primary.jpg")
                };
                // If none of the files exist, control falls through to the pack resource without
                // logging anything.
                foreach (var p in paths)
                {
                    if (System.IO.File.Exists(p))
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.UriSource = new Uri(p, UriKind.Absolute);
                        bmp.EndInit();
                        bmp.Freeze();
                        return bmp;
                    }
                }
            }
            catch (Exception ex)
            {
                // A file that fails to decode is logged, and the pack resource is still tried.
                LogException("SplashFile", ex);
            }

            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri("pack://application:,,,/Images/SplashPrimary.jpg", UriKind.Absolute);
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch (Exception ex)
            {
                LogException("SplashPack", ex);
                return null;
            }
        }

        private void CloseBootCover()
        {
            if (bootCover == null)
                return;
            try
            {
                // Exceptions from Close are ignored; the field is cleared either way.
                bootCover.Close();
            }
            catch
            {
            }

            bootCover = null;
        }
    }
}
