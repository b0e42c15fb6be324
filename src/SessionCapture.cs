using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    /// <summary>
    /// Where snaps and recordings go: the folder the user chose, else a removable drive, else the
    /// local Captures folder. Each folder but the local one is checked by a child process, so a
    /// stuck card can only hang that process and never the window.
    /// </summary>
    public static class SessionCapture
    {
        private const string ProbeSwitch = "--captures-probe";

        // The automatic probe's limit for each folder's write check.
        private const int ProbeTimeoutMs = 10000;

        private static readonly object Gate = new object();
        private static string manualDirectory;
        private static string currentDirectory;
        private static string lastDriveSet;
        private static volatile bool checking;
        private static volatile bool holdPath;
        private static volatile bool autoProbeSuspended;
        private static int probeRunning;
        private static int cachedFileCount;

        public sealed class ProbeResult
        {
            public string Directory { get; set; }
            public string SourceLabel { get; set; }
            public string Note { get; set; }
        }

        /// <summary>
        /// Raised on the probe's thread.
        /// </summary>
        public static event Action<ProbeResult> ProbeFinished;

        private static string LocalDirectory => Path.Combine(LicenseService.LicenseDirectory, "Captures");

        private static string ProbeMarkerPath => Path.Combine(LicenseService.LicenseDirectory, "captures-probe.running");

        public static string ConfiguredDirectory => manualDirectory;

        public static bool IsManualDirectory => manualDirectory != null;

        public static string CapturesDirectory => currentDirectory ?? LocalDirectory;

        /// <summary>
        /// "checking" while a probe runs, else "manual", "removable" or "local".
        /// </summary>
        public static string SourceLabel
        {
            get
            {
                if (checking)
                {
                    return "checking";
                }
                string dir = CapturesDirectory;
                if (SamePath(dir, manualDirectory))
                {
                    return "manual";
                }
                return SamePath(dir, LocalDirectory) ? "local" : "removable";
            }
        }

        public static bool AutoProbeSuspended => autoProbeSuspended;

        public static string StatusNote => autoProbeSuspended
            ? "Captures: the last save-folder check never finished, so USB/SD media are not probed until Settings → Defaults"
            : string.Empty;

        public static int CachedFileCount => cachedFileCount;

        /// <summary>
        /// The --captures-probe process: 0 when the folder can be created and written, else 1.
        /// </summary>
        public static int RunProbeProcess(string[] args)
        {
            int at = Array.FindIndex(args, a => string.Equals(a, ProbeSwitch, StringComparison.OrdinalIgnoreCase));
            if (at < 0 || at + 1 >= args.Length || string.IsNullOrWhiteSpace(args[at + 1]))
            {
                return 1;
            }
            try
            {
                string folder = args[at + 1];
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, ".probe_" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4 });
                File.Delete(file);
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// The folder from the settings, or null for automatic. It is used at once; the probe
        /// checks it later.
        /// </summary>
        public static void NotePreferredDirectory(string folder)
        {
            lock (Gate)
            {
                string old = manualDirectory;
                manualDirectory = string.IsNullOrWhiteSpace(folder) ? null : Path.GetFullPath(folder);
                if (manualDirectory != null)
                {
                    currentDirectory = manualDirectory;
                    checking = false;
                }
                else if (SamePath(currentDirectory, old))
                {
                    currentDirectory = null;
                }
            }
        }

        /// <summary>
        /// The chosen folder's full path when it passes the write check; null, changing nothing,
        /// when it does not.
        /// </summary>
        public static string TryUseDirectory(string path, int timeoutMs)
        {
            try
            {
                string full = Path.GetFullPath(path);
                if (!CheckWritable(full, timeoutMs))
                {
                    return null;
                }
                lock (Gate)
                {
                    manualDirectory = full;
                    currentDirectory = full;
                }
                CountCaptureFiles();
                return full;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A marker left by a probe that never ended means a drive hung it: removable media are
        /// then not probed again until ClearProbeGuard.
        /// </summary>
        public static void PrepareStartup()
        {
            checking = true;
            try
            {
                if (Volatile.Read(ref probeRunning) == 0 && File.Exists(ProbeMarkerPath))
                {
                    autoProbeSuspended = true;
                }
            }
            catch
            {
                // ignore
            }
        }

        public static void ClearProbeGuard()
        {
            try
            {
                File.Delete(ProbeMarkerPath);
            }
            catch
            {
                // ignore
            }
            autoProbeSuspended = false;
        }

        public static void SetHoldPath(bool hold)
        {
            holdPath = hold;
        }

        /// <summary>
        /// One probe at a time, on a background thread; the result comes through ProbeFinished.
        /// </summary>
        public static void BeginProbe()
        {
            if (Interlocked.CompareExchange(ref probeRunning, 1, 0) != 0)
            {
                return;
            }
            checking = true;
            Thread thread = new Thread(RunProbe) { IsBackground = true, Name = LicenseService.ProductId + ".CapturesProbe" };
            thread.Start();
        }

        /// <summary>
        /// Called every 2 s while not recording: a drive plugged in or pulled starts a probe.
        /// </summary>
        public static void KickMediaWatch()
        {
            string drives = string.Join("|", RemovableDirectories());
            if (drives == lastDriveSet)
            {
                return;
            }
            lastDriveSet = drives;
            if (!autoProbeSuspended && Volatile.Read(ref probeRunning) == 0)
            {
                BeginProbe();
            }
        }

        /// <summary>
        /// Falls back to the local folder when the one in use cannot be created.
        /// </summary>
        public static string EnsureWritableCapturesDirectory()
        {
            try
            {
                string dir = CapturesDirectory;
                Directory.CreateDirectory(dir);
                return dir;
            }
            catch
            {
                Directory.CreateDirectory(LocalDirectory);
                return LocalDirectory;
            }
        }

        public static int CountCaptureFiles()
        {
            int n = 0;
            try
            {
                n = CaptureFiles(CapturesDirectory).Count();
            }
            catch
            {
                // ignore
            }
            Interlocked.Exchange(ref cachedFileCount, n);
            return n;
        }

        public static void NotifyCaptureAdded()
        {
            Interlocked.Increment(ref cachedFileCount);
        }

        /// <summary>
        /// Deletes the program's own snaps and recordings, never another file.
        /// </summary>
        public static int ClearCaptureFiles(out string folder, out int locked)
        {
            folder = CapturesDirectory;
            locked = 0;
            int deleted = 0;
            foreach (string f in CaptureFiles(folder))
            {
                try
                {
                    File.Delete(f);
                    deleted++;
                }
                catch
                {
                    locked++;
                }
            }
            CountCaptureFiles();
            return deleted;
        }

        /// <summary>
        /// Renders the element to snap_yyyyMMdd_HHmmss.png in the captures folder. WPF types stay
        /// inside this method, so the rest of the class loads without WPF.
        /// </summary>
        public static string SnapWindow(System.Windows.FrameworkElement element, string folder, string fileName)
        {
            string dir = folder ?? EnsureWritableCapturesDirectory();
            string path = Path.Combine(dir, fileName ?? "snap_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
            int w = Math.Max(1, (int)Math.Ceiling(element.ActualWidth));
            int h = Math.Max(1, (int)Math.Ceiling(element.ActualHeight));
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(element);
            var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
            png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            using (FileStream fs = File.Create(path))
            {
                png.Save(fs);
            }
            NotifyCaptureAdded();
            return path;
        }

        private static void RunProbe()
        {
            string note = string.Empty;
            string found = null;
            try
            {
                Directory.CreateDirectory(LicenseService.LicenseDirectory);
                File.WriteAllText(ProbeMarkerPath, DateTime.UtcNow.ToString("o"));
                string manual = manualDirectory;
                if (manual != null)
                {
                    if (CheckWritable(manual, ProbeTimeoutMs))
                    {
                        found = manual;
                    }
                    else
                    {
                        note = "Captures: chosen folder failed its write check: " + manual;
                    }
                }
                string[] removable = RemovableDirectories();
                lastDriveSet = string.Join("|", removable);
                for (int i = 0; found == null && !autoProbeSuspended && i < removable.Length; i++)
                {
                    if (CheckWritable(removable[i], ProbeTimeoutMs))
                    {
                        found = removable[i];
                    }
                    else
                    {
                        note = "Captures: removable folder failed its write check: " + removable[i];
                    }
                }
            }
            catch (Exception ex)
            {
                note = "Captures probe: " + ex.Message;
            }
            finally
            {
                try
                {
                    File.Delete(ProbeMarkerPath);
                }
                catch
                {
                    // ignore
                }
            }

            // While a recording holds the path, the folder in use stays.
            if (!holdPath)
            {
                lock (Gate)
                {
                    currentDirectory = found;
                }
            }
            checking = false;
            CountCaptureFiles();
            Interlocked.Exchange(ref probeRunning, 0);
            Action<ProbeResult> handler = ProbeFinished;
            if (handler != null)
            {
                handler(new ProbeResult { Directory = CapturesDirectory, SourceLabel = SourceLabel, Note = note });
            }
        }

        /// <summary>
        /// Runs this program with --captures-probe and waits at most timeoutMs for its exit code.
        /// </summary>
        private static bool CheckWritable(string folder, int timeoutMs)
        {
            try
            {
                // A trailing backslash would escape the closing quote on the command line.
                string arg = folder.EndsWith("\\", StringComparison.Ordinal) ? folder + "\\" : folder;
                ProcessStartInfo psi = new ProcessStartInfo(
                    typeof(SessionCapture).Assembly.Location, ProbeSwitch + " \"" + arg + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process p = Process.Start(psi))
                {
                    if (p == null)
                    {
                        return false;
                    }
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        return false;
                    }
                    return p.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A folder named like the program's data folder on the root of each ready removable drive.
        /// </summary>
        private static string[] RemovableDirectories()
        {
            List<string> dirs = new List<string>();
            try
            {
                string name = Path.GetFileName(LicenseService.LicenseDirectory);
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (d.DriveType == DriveType.Removable && d.IsReady)
                    {
                        dirs.Add(Path.Combine(d.RootDirectory.FullName, name));
                    }
                }
            }
            catch
            {
                // ignore
            }
            return dirs.ToArray();
        }

        private static IEnumerable<string> CaptureFiles(string folder)
        {
            if (!Directory.Exists(folder))
            {
                yield break;
            }
            foreach (string f in Directory.GetFiles(folder))
            {
                string name = Path.GetFileName(f);
                string ext = Path.GetExtension(f);
                if ((name.StartsWith("snap_", StringComparison.OrdinalIgnoreCase) && ext.Equals(".png", StringComparison.OrdinalIgnoreCase))
                    || (name.StartsWith("rec_", StringComparison.OrdinalIgnoreCase)
                        && (ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase)
                            || ext.Equals(".avi", StringComparison.OrdinalIgnoreCase)
                            || ext.Equals(".wav", StringComparison.OrdinalIgnoreCase))))
                {
                    yield return f;
                }
            }
        }

        private static bool SamePath(string a, string b)
        {
            return a != null && b != null && string.Equals(
                a.TrimEnd(Path.DirectorySeparatorChar), b.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
