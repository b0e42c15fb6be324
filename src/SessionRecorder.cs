/*
 * Records a WPF element to video by rendering it to a JPEG on each tick of a dispatcher timer.
 * Each frame goes to one of two sinks: an ffmpeg child process that encodes H.264 into a temporary
 * MP4, or, when no ffmpeg executable is found, an MJPEG AVI writer. Start fixes the frame size,
 * output path and sink, and Stop closes the sink. Stop then writes the buffered microphone and
 * voice audio to a WAV and, in MP4 mode, runs ffmpeg a second time to mux that WAV into the final
 * file. Repeated Start or Stop calls do nothing and return the current path.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    public sealed class SessionRecorder : IDisposable
    {
        /// <summary>
        /// The constructor raises any lower value to this, so 15 FPS is the minimum rate.
        /// </summary>
        public const int DefaultFps = 15;

        private readonly FrameworkElement source;
        private readonly DispatcherTimer timer;
        /// <summary>
        /// Buffers all audio for one session; it is cleared at both Start and Stop.
        /// </summary>
        private readonly RecordingAudioTrack audio = new RecordingAudioTrack();

        /// <summary>
        /// Used only in AVI mode, while ffmpeg and ffmpegStdin are used only in MP4 mode;
        /// CaptureFrame checks whichever one the current mode needs.
        /// </summary>
        private MjpegAviWriter avi;
        private Process ffmpeg;
        private Stream ffmpegStdin;
        private string path;
        /// <summary>
        /// In MP4 mode ffmpeg writes the silent video here, and Stop later muxes or renames it into
        /// path.
        /// </summary>
        private string videoTempPath;
        private string formatLabel;
        private DateTime startedUtc;
        private int width;
        private int height;
        private int frameCount;
        private bool running;
        private bool useMp4;
        private bool hadAudio;
        private string audioNote = string.Empty;

        public SessionRecorder(FrameworkElement source, int fps = DefaultFps)
        {
            this.source = source;
            // For example, fps 10 becomes 15 with a 66.7 ms interval, and fps 30 stays 30 with a
            // 33.3 ms interval.
            this.Fps = Math.Max(15, fps);
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000.0 / this.Fps) };
            timer.Tick += OnTick;
        }

        public int Fps { get; private set; }

        /// <summary>
        /// The search runs through environment variables, the application folder, the PATH
        /// directories, where.exe, fixed install folders and then WinGet package folders, and the
        /// first existing file wins; null means none was found. Start calls it to choose MP4 or
        /// AVI, and Stop calls it again to get the muxer.
        /// </summary>
        public static string FindFfmpegPath()
        {
            foreach (string env in new[] { "SLS_FFMPEG", "FFMPEG", "FFMPEG_PATH" })
            {
                // Scopes fall back only on null, so a whitespace-only process value skips this
                // variable name entirely rather than trying the user or machine scope.
                string v = Environment.GetEnvironmentVariable(env)
                           ?? Environment.GetEnvironmentVariable(env, EnvironmentVariableTarget.User)
                           ?? Environment.GetEnvironmentVariable(env, EnvironmentVariableTarget.Machine);
                if (string.IsNullOrWhiteSpace(v)) continue;
                // The value may name either the executable itself or the directory that holds it.
                v = v.Trim().Trim('"');
                if (File.Exists(v)) return v;
                string inner = Path.Combine(v, "ffmpeg.exe");
                if (File.Exists(inner)) return inner;
            }
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                foreach (string p in new[]
                {
                    Path.Combine(baseDir, "tools", "ffmpeg", "ffmpeg.exe"),
                    Path.Combine(baseDir, "ffmpeg", "ffmpeg.exe"),
                    Path.Combine(baseDir, "ffmpeg.exe"),
                })
                {
                    if (File.Exists(p)) return p;
                }
            }
            catch { }
            string pathFound = FindFfmpegOnPathEnv();
            if (pathFound != null) return pathFound;

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "where.exe",
                    Arguments = "ffmpeg",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return null;
                    // Only the first match printed by where.exe is used.
                    string o = p.StandardOutput.ReadLine();
                    p.WaitForExit(3000);
                    if (!string.IsNullOrWhiteSpace(o) && File.Exists(o.Trim())) return o.Trim();
                }
            }
            catch { }

            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (string candidate in new[]
            {
                Path.Combine(local, "Microsoft", "WinGet", "Links", "ffmpeg.exe"),
                @"C:\ffmpeg\bin\ffmpeg.exe",
                @"C:\Program Files\ffmpeg\bin\ffmpeg.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "scoop", "shims", "ffmpeg.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ffmpeg", "bin", "ffmpeg.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TM Drake SLS", "tools", "ffmpeg", "ffmpeg.exe"),
            })
            {
                if (File.Exists(candidate)) return candidate;
            }
            try
            {
                string packages = Path.Combine(local, "Microsoft", "WinGet", "Packages");
                if (Directory.Exists(packages))
                {
                    // The more specific package name pattern is tried before the broader one, and
                    // the first ffmpeg.exe found by a recursive search is returned.
                    foreach (string dir in Directory.GetDirectories(packages, "Gyan.FFmpeg*"))
                    {
                        var found = Directory.GetFiles(dir, "ffmpeg.exe", SearchOption.AllDirectories);
                        if (found.Length > 0 && File.Exists(found[0])) return found[0];
                    }
                    foreach (string dir in Directory.GetDirectories(packages, "*FFmpeg*"))
                    {
                        var found = Directory.GetFiles(dir, "ffmpeg.exe", SearchOption.AllDirectories);
                        if (found.Length > 0 && File.Exists(found[0])) return found[0];
                    }
                }
            }
            catch { }
            return null;
        }

        private static string FindFfmpegOnPathEnv()
        {
            try
            {
                string user = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) ?? string.Empty;
                string machine = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine) ?? string.Empty;
                string process = Environment.GetEnvironmentVariable("Path") ?? string.Empty;
                // Process PATH is checked first, then user, then machine; a directory listed in
                // more than one is simply checked again.
                foreach (string dir in (process + ";" + user + ";" + machine).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string d = dir.Trim().Trim('"');
                    if (d.Length == 0) continue;
                    string f = Path.Combine(d, "ffmpeg.exe");
                    if (File.Exists(f)) return f;
                }
            }
            catch { }
            return null;
        }

        public void PushMicPcm(float[] samples, int count, int sampleRateHz)
        {
            // Samples that arrive before Start or after Stop are dropped.
            if (!running || samples == null || count < 1) return;
            audio.AppendFloats(samples, count, sampleRateHz);
        }

        public void MixDrakeVoxWave(byte[] wavBytes, int atSampleIndex)
        {
            // 44 bytes is the size of a canonical RIFF/WAVE header, so anything shorter cannot
            // hold a header plus data.
            if (!running || wavBytes == null || wavBytes.Length < 44) return;
            audio.QueueWaveFile(wavBytes, atSampleIndex);
        }

        public string Start()
        {
            // A second Start keeps the current session and returns its path.
            if (running) return path;

            source.UpdateLayout();
            width = Math.Max(2, (int)source.ActualWidth);
            height = Math.Max(2, (int)source.ActualHeight);
            // Dimensions are rounded down to even numbers with a minimum of 2, which yuv420p
            // chroma subsampling requires. For example, 801.6 x 451 truncates to 801 x 451 and
            // becomes 800 x 450.
            if ((width & 1) != 0) width -= 1;
            if ((height & 1) != 0) height -= 1;

            string dir = SessionCapture.EnsureWritableCapturesDirectory();
            Directory.CreateDirectory(dir);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            string ffmpegPath = FindFfmpegPath();
            // The format is decided once per session by whether ffmpeg was found.
            useMp4 = !string.IsNullOrEmpty(ffmpegPath);

            audio.Clear();
            hadAudio = false;
            audioNote = "audio: capturing mic (WASAPI/SDK) + DrakeVox when spoken";

            if (useMp4)
            {
                path = Path.Combine(dir, "rec_" + stamp + ".mp4");
                videoTempPath = Path.Combine(dir, "rec_" + stamp + ".video.tmp.mp4");
                formatLabel = "MP4";
                EncoderNote = "MP4 via ffmpeg (" + Fps.ToString() + " FPS) + audio mux on stop — " + ffmpegPath;
                // If ffmpeg cannot start, this throws and Start exits with running still false, so
                // no session is left half started.
                StartFfmpeg(ffmpegPath, videoTempPath);
            }
            else
            {
                path = Path.Combine(dir, "rec_" + stamp + ".avi");
                videoTempPath = null;
                formatLabel = "AVI";
                EncoderNote = "AVI MJPEG fallback (" + Fps.ToString() + " FPS) — install ffmpeg for MP4; audio as sidecar WAV";
                avi = new MjpegAviWriter(path, width, height, Fps);
            }

            // running is set before the timer starts, and one frame is captured immediately so the
            // video begins at time zero rather than one interval later.
            frameCount = 0;
            startedUtc = DateTime.UtcNow;
            running = true;
            timer.Start();
            CaptureFrame();
            return path;
        }

        public string Stop()
        {
            if (!running) return path;

            // running is cleared first so that pending ticks and incoming audio stop adding data
            // while the files are finalized.
            running = false;
            timer.Stop();
            string outPath = path;
            string ffmpegPath = FindFfmpegPath();

            if (useMp4)
            {
                try
                {
                    // Closing stdin tells ffmpeg the input has ended so it can finalize the MP4.
                    // ffmpeg gets up to 15 s before it is killed.
                    if (ffmpegStdin != null)
                    {
                        ffmpegStdin.Flush();
                        ffmpegStdin.Close();
                        ffmpegStdin = null;
                    }
                    if (ffmpeg != null)
                    {
                        if (!ffmpeg.WaitForExit(15000)) { try { ffmpeg.Kill(); } catch { } }
                        ffmpeg.Dispose();
                        ffmpeg = null;
                    }
                }
                catch { }
            }
            else if (avi != null) { avi.Dispose(); avi = null; }

            // The WAV shares the output's base name, so rec_x.mp4 pairs with rec_x.wav.
            string wavPath = Path.ChangeExtension(outPath, ".wav");
            bool wroteWav = false;
            try
            {
                // A false result means no WAV was written, and the later branches then treat the
                // session as having no audio.
                wroteWav = audio.WriteWav(wavPath);
                hadAudio = wroteWav;
            }
            catch (Exception wavEx)
            {
                audioNote = "audio write failed: " + wavEx.Message;
                wroteWav = false;
            }

            if (useMp4)
            {
                // If the temporary video is missing, the final path itself is used as the mux
                // input.
                string videoIn = (!string.IsNullOrEmpty(videoTempPath) && File.Exists(videoTempPath)) ? videoTempPath : outPath;
                if (wroteWav && !string.IsNullOrEmpty(ffmpegPath) && File.Exists(videoIn))
                {
                    try
                    {
                        // On success only the MP4 with audio remains, because both the WAV and the
                        // temporary video are deleted.
                        if (MuxMp4WithAudio(ffmpegPath, videoIn, wavPath, outPath))
                        {
                            audioNote = "audio: mic + DrakeVox muxed into MP4 (AAC)";
                            TryDelete(wavPath);
                            if (!string.Equals(videoIn, outPath, StringComparison.OrdinalIgnoreCase))
                                TryDelete(videoIn);
                        }
                        else
                        {
                            // When muxing fails, the silent video still ends up at the final name
                            // and the WAV is kept beside it.
                            if (!string.Equals(videoIn, outPath, StringComparison.OrdinalIgnoreCase) && File.Exists(videoIn))
                            {
                                TryDelete(outPath);
                                File.Move(videoIn, outPath);
                            }
                            audioNote = "audio: mux failed — video + " + Path.GetFileName(wavPath);
                        }
                    }
                    catch (Exception mux)
                    {
                        // After an exception the temporary video is moved only when nothing is
                        // already at the final path, so an existing file is never replaced here.
                        if (!string.Equals(videoIn, outPath, StringComparison.OrdinalIgnoreCase) && File.Exists(videoIn) && !File.Exists(outPath))
                        {
                            try { File.Move(videoIn, outPath); } catch { }
                        }
                        audioNote = "audio: mux error — " + mux.Message + " (WAV kept)";
                    }
                }
                else
                {
                    // With no WAV or no ffmpeg, the temporary video is renamed into place, and a
                    // copy is tried if the move fails.
                    if (!string.IsNullOrEmpty(videoTempPath) && File.Exists(videoTempPath))
                    {
                        TryDelete(outPath);
                        try { File.Move(videoTempPath, outPath); }
                        catch { try { File.Copy(videoTempPath, outPath, true); } catch { } TryDelete(videoTempPath); }
                    }
                    audioNote = wroteWav ? "audio: sidecar " + Path.GetFileName(wavPath) + " (no mux)" : "audio: none (spectrum mic not running or silent)";
                }
            }
            else if (wroteWav)
                audioNote = "audio: sidecar " + Path.GetFileName(wavPath) + " (install ffmpeg for MP4 with embedded audio)";
            else
                audioNote = "audio: none (spectrum mic not running or silent)";

            // After the buffer is cleared, HasAudio depends on hadAudio alone.
            audio.Clear();
            videoTempPath = null;
            return outPath;
        }

        /// <summary>
        /// Disposing finalizes the recording exactly as Stop does, and does nothing when no
        /// recording is running.
        /// </summary>
        public void Dispose() { Stop(); }

        /// <summary>
        /// Invoked before each frame so the element can refresh its overlay text; the returned
        /// lines are discarded.
        /// </summary>
        public Func<string[]> GetBurnInLines { get; set; }
        public bool IsRecording { get { return running; } }
        public string OutputPath { get { return path; } }
        public string FormatLabel { get { return formatLabel ?? string.Empty; } }
        public string EncoderNote { get; private set; }
        public string AudioNote { get { return audioNote ?? string.Empty; } }
        /// <summary>
        /// True while the buffer holds samples during recording, or after a WAV was written at
        /// Stop.
        /// </summary>
        public bool HasAudio { get { return hadAudio || audio.HasAudio; } }
        public int AudioSampleCount { get { return audio.SampleCount; } }
        public TimeSpan Elapsed { get { return running ? (DateTime.UtcNow - startedUtc) : TimeSpan.Zero; } }
        public int FrameCount { get { return frameCount; } }

        /// <summary>
        /// The video stream is copied unchanged while the WAV is encoded to 128 kbit/s mono 16 kHz
        /// AAC, and -shortest trims the output to the shorter stream. Output goes to a temporary
        /// file that replaces outPath only after ffmpeg exits with code 0 within 60 s and the file
        /// is at least 100 bytes.
        /// </summary>
        private static bool MuxMp4WithAudio(string ffmpegPath, string videoPath, string wavPath, string outPath)
        {
            // For example, rec_x.mp4 gives rec_x.mp4.mux.tmp.mp4; the .mp4 ending lets ffmpeg
            // infer the container.
            string tmp = outPath + ".mux.tmp.mp4";
            TryDelete(tmp);
            string args = string.Format(CultureInfo.InvariantCulture,
                "-y -i \"{0}\" -i \"{1}\" -c:v copy -c:a aac -b:a 128k -ac 1 -ar 16000 -shortest -movflags +faststart \"{2}\"",
                videoPath, wavPath, tmp);
            var muxPsi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = args,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            using (Process mp = Process.Start(muxPsi))
            {
                if (mp == null) return false;
                // Both redirected streams are read asynchronously and discarded so that a full
                // pipe cannot stall ffmpeg before it exits.
                mp.BeginErrorReadLine();
                mp.BeginOutputReadLine();
                if (!mp.WaitForExit(60000))
                {
                    try { mp.Kill(); } catch { }
                    TryDelete(tmp);
                    return false;
                }
                if (mp.ExitCode != 0 || !File.Exists(tmp) || new FileInfo(tmp).Length < 100)
                {
                    TryDelete(tmp);
                    return false;
                }
            }
            TryDelete(outPath);
            File.Move(tmp, outPath);
            return File.Exists(outPath);
        }

        private static void TryDelete(string p)
        {
            if (string.IsNullOrEmpty(p)) return;
            try { if (File.Exists(p)) File.Delete(p); } catch { }
        }

        private void StartFfmpeg(string ffmpegPath, string outputPath)
        {
            // ffmpeg reads concatenated JPEG images from stdin at Fps, writes no audio, and
            // encodes them as H.264 (ultrafast preset, CRF 23, yuv420p) with the index moved to
            // the front of the file.
            string args = string.Format(CultureInfo.InvariantCulture,
                "-y -f image2pipe -vcodec mjpeg -r {0} -i - -an -c:v libx264 -preset ultrafast -crf 23 -pix_fmt yuv420p -movflags +faststart \"{1}\"",
                Fps, outputPath);
            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = args,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            ffmpeg = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // The handlers are empty because the asynchronous reads exist only to keep stderr and
            // stdout drained.
            ffmpeg.ErrorDataReceived += delegate { };
            ffmpeg.OutputDataReceived += delegate { };
            if (!ffmpeg.Start()) throw new InvalidOperationException("Could not start ffmpeg");
            ffmpeg.BeginErrorReadLine();
            ffmpeg.BeginOutputReadLine();
            // The raw base stream carries the binary JPEG bytes directly, bypassing the text
            // writer.
            ffmpegStdin = ffmpeg.StandardInput.BaseStream;
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (running) CaptureFrame();
        }

        private void CaptureFrame()
        {
            // Frames are skipped when the current mode's sink is gone, for example after Stop has
            // closed it.
            if (source == null || (!useMp4 && avi == null) || (useMp4 && ffmpegStdin == null)) return;
            try
            {
                // The HUD clock and people count are refreshed first, so each frame shows them as
                // of that frame.
                Func<string[]> burnIn = GetBurnInLines;
                if (burnIn != null) burnIn();
                // The element is laid out again on every frame, but each frame keeps the width and
                // height taken at Start, which the AVI header and the ffmpeg stream were set up
                // for: after a resize the frame is cropped or left blank at its edges.
                source.UpdateLayout();

                // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly
                // width by height pixels.
                var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(source);
                var enc = new JpegBitmapEncoder { QualityLevel = 75 };
                enc.Frames.Add(BitmapFrame.Create(rtb));
                byte[] jpeg;
                using (var ms = new MemoryStream())
                {
                    enc.Save(ms);
                    jpeg = ms.ToArray();
                }
                if (useMp4)
                {
                    ffmpegStdin.Write(jpeg, 0, jpeg.Length);
                    // Each frame is flushed so that ffmpeg receives it without waiting for the
                    // buffer to fill.
                    ffmpegStdin.Flush();
                }
                else avi.AddJpegFrame(jpeg);
                // Only frames handed to a sink are counted; any exception drops that frame without
                // a trace.
                frameCount++;
            }
            catch { }
        }
    }
}
