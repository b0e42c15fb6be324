/*
 * Captures microphone audio and turns it into a 64-bar spectrum with peak markers, a 256-point
 * waveform and a 32-row waterfall history. It tries a WASAPI capture object first and falls back
 * to the Kinect sensor's own audio stream. Both capture paths pass raw samples to an optional PCM
 * sink, apply the clamped mic gain, clip to [-1, 1] and append to a shared ring; once the ring
 * holds at least 1024 samples, each incoming chunk triggers ProcessFrame. ProcessFrame windows the
 * newest 1024 samples, runs an in-place FFT, groups the bins into bars and smooths them into
 * levels and peaks under the gate lock, where the UI reads them through the Copy methods.
 */
using System;
using System.Threading;
using Microsoft.Kinect;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    /// <summary>
    /// Microphone audio capture (WASAPI or Kinect SDK) → FFT spectrum, waveform and waterfall.
    /// </summary>
    public sealed class SpectrumService : IDisposable
    {
        /// <summary>
        /// Number of spectrum bars; it sizes levels, peaks and each waterfall row.
        /// </summary>
        public const int BarCount = 64;
        /// <summary>
        /// FFT length, which must be a power of two for FftInPlace's bit-reversal and butterfly
        /// loops; half of it, 512, gives the magnitude bins used for bars.
        /// </summary>
        public const int FftSize = 1024;
        /// <summary>
        /// Waveform points taken from each 1024-sample frame, one every 4 samples.
        /// </summary>
        public const int WavePoints = 256;

        /// <summary>
        /// Style ids in cycle order; styleIndex indexes this array and index 0 is the default.
        /// </summary>
        private static readonly string[] StyleIds =
        {
            "phosphor", "classic", "mirror", "heat", "bands",
            "glow", "dots", "waterfall", "wave", "win98"
        };

        private readonly float[] levels = new float[BarCount];
        private readonly float[] peaks = new float[BarCount];
        private readonly float[] wave = new float[WavePoints];
        /// <summary>
        /// The last 32 smoothed spectra; waterfallRow is the next row to be overwritten.
        /// </summary>
        private readonly float[,] waterfall = new float[32, BarCount];
        /// <summary>
        /// Taken around the shared spectrum buffers, labels and sink so the capture thread and UI
        /// readers never see a half-written frame.
        /// </summary>
        private readonly object gate = new object();
        private readonly float[] fftReal = new float[FftSize];
        private readonly float[] fftImag = new float[FftSize];
        /// <summary>
        /// Hann window coefficients, filled once by the constructor.
        /// </summary>
        private readonly float[] window = new float[FftSize];
        /// <summary>
        /// Twice FftSize long so a full frame always sits behind the write position; sampleWrite is
        /// the next slot and sampleCount stops growing at the ring length.
        /// </summary>
        private readonly float[] sampleRing = new float[FftSize * 2];
        private int sampleWrite;
        private int sampleCount;
        private KinectSensor sensor;
        private System.IO.Stream audioStream;
        private Thread readerThread;
        private WasapiMicCapture wasapi;
        /// <summary>
        /// Read by the capture callback and ReadLoop on other threads; while it is false both drop
        /// incoming data.
        /// </summary>
        private volatile bool running;
        private int styleIndex;
        private string deviceLabel = "none";
        private string error = string.Empty;
        private string lastWindowsMicNote = string.Empty;
        private int waterfallRow;
        private int startAttempts;
        /// <summary>
        /// Receives samples before gain is applied, with their count and sample rate; null means no
        /// consumer.
        /// </summary>
        private Action<float[], int, int> pcmSink;

        /// <summary>
        /// Feed captured audio (Kinect SDK or WASAPI) on the capture thread.
        /// </summary>
        public void SetPcmSink(Action<float[], int, int> sink)
        {
            lock (gate)
            {
                pcmSink = sink;
            }
        }

        private void EmitPcm(float[] samples, int count, int sampleRateHz)
        {
            // The delegate is read under the lock but called outside it, so a slow sink never
            // holds gate while ProcessFrame or the UI wait on it.
            Action<float[], int, int> sink;
            lock (gate)
            {
                sink = pcmSink;
            }

            if (sink != null)
            {
                // Sink exceptions are swallowed so a failing consumer cannot stop capture.
                try
                {
                    sink(samples, count, sampleRateHz);
                }
                catch
                {
                }
            }
        }
        private float micGain = 5f;

        public SpectrumService()
        {
            for (int i = 0; i < FftSize; i++)
            {
                // Hann window: 0 at both ends and 1 in the middle; dividing by FftSize - 1 makes
                // the last coefficient exactly 0.
                window[i] = 0.5f * (1f - (float)Math.Cos(2 * Math.PI * i / (FftSize - 1)));
            }

            styleIndex = 0;
            MicGain = 5f;
        }

        /// <summary>
        /// The setter stores any value; the capture paths clamp it to 0.1–12 when they use it, and
        /// device labels show it with one decimal.
        /// </summary>
        public float MicGain
        {
            get { return micGain; }
            set { micGain = value; }
        }


        public string LastWindowsMicNote { get { return lastWindowsMicNote ?? string.Empty; } }

        /// <summary>
        /// The modulo keeps the lookup inside the 10 ids whatever styleIndex holds.
        /// </summary>
        public string StyleId { get { return StyleIds[styleIndex % StyleIds.Length]; } }
        public string CaptureMode { get; private set; }

        public string StyleLabel
        {
            get
            {
                switch (StyleId)
                {
                    case "classic": return "Classic FFT";
                    case "mirror": return "Mirror FFT";
                    case "heat": return "Heat FFT";
                    case "bands": return "Freq bands";
                    case "glow": return "Glow FFT";
                    case "dots": return "Dots FFT";
                    case "waterfall": return "Waterfall";
                    case "wave": return "Wave";
                    case "win98": return "Win98 wave";
                    // Covers "phosphor", the first style.
                    default: return "Phosphor FFT";
                }
            }
        }

        public bool IsWaveStyle
        {
            get { string id = StyleId; return id == "win98" || id == "wave"; }
        }

        public string DeviceLabel
        {
            get { lock (gate) { return deviceLabel; } }
        }

        public string Error
        {
            get { lock (gate) { return error; } }
        }

        public bool IsRunning
        {
            // Needs both the flag and a live source: a running WASAPI capture or an open SDK
            // stream.
            get { return running && ((wasapi != null && wasapi.IsRunning) || audioStream != null); }
        }

        public void CycleStyle()
        {
            // After "win98" this wraps back to "phosphor".
            styleIndex = (styleIndex + 1) % StyleIds.Length;
        }

        public void SetStyle(string id)
        {
            // Null, empty or unknown ids leave the current style unchanged; matching ignores case.
            if (string.IsNullOrEmpty(id)) return;
            for (int i = 0; i < StyleIds.Length; i++)
            {
                if (string.Equals(StyleIds[i], id, StringComparison.OrdinalIgnoreCase))
                {
                    styleIndex = i;
                    return;
                }
            }
        }

        public void AttachSensor(KinectSensor newSensor)
        {
            // Any current capture is torn down first; capture restarts only for a connected
            // sensor, so a null or disconnected one leaves the service stopped.
            Stop();
            sensor = newSensor;
            if (newSensor != null && newSensor.Status == KinectStatus.Connected)
            {
                StartWithRetry();
            }
        }

        public void EnsureRunning()
        {
            // Does nothing while capture is live; otherwise reruns the full start sequence, but
            // only when a connected sensor is attached.
            if (IsRunning)
            {
                return;
            }

            if (sensor != null && sensor.Status == KinectStatus.Connected)
            {
                StartWithRetry();
            }
        }

        private void StartWithRetry()
        {
            startAttempts++;

            try
            {
                // The note from the Windows mic setup step, or its exception message, is kept for
                // display; a failure here does not block the capture attempts below.
                lastWindowsMicNote = WindowsMicSetup.ApplyKinectCommunicationsDefaults();
            }
            catch (Exception micEx)
            {
                lastWindowsMicNote = "Windows mic setup: " + micEx.Message;
            }

            // The Kinect SDK path runs only when WASAPI fails to start.
            if (TryStartWasapi())
            {
                return;
            }

            TryStartKinectSdkAudio();
        }

        private bool TryStartWasapi()
        {
            try
            {
                // Releases any earlier WASAPI object, SDK stream and sensor audio before creating
                // the new capture.
                CleanupAudioOnly();
                wasapi = new WasapiMicCapture();
                // A Start that returns true but leaves IsRunning false also counts as failure.
                if (!wasapi.Start(OnWasapiSamples) || !wasapi.IsRunning)
                {
                    string wErr = wasapi != null ? wasapi.Error : "start failed";
                    lock (gate)
                    {
                        error = "WASAPI: " + wErr;
                        deviceLabel = "none";
                    }

                    wasapi.Dispose();
                    wasapi = null;
                    return false;
                }

                running = true;
                CaptureMode = "WASAPI";
                lock (gate)
                {
                    // The label records the device name and current gain; clearing error marks
                    // success.
                    deviceLabel = "WASAPI · " + wasapi.DeviceName + " · x" + MicGain.ToString("0.#");
                    error = string.Empty;
                }

                return true;
            }
            catch (Exception ex)
            {
                lock (gate)
                {
                    error = "WASAPI: " + ex.Message;
                    deviceLabel = "none";
                }

                if (wasapi != null)
                {
                    wasapi.Dispose();
                    wasapi = null;
                }

                return false;
            }
        }

        private void TryStartKinectSdkAudio()
        {
            // Up to four attempts, ending early once IsRunning reports a live source or the sensor
            // is no longer connected.
            for (int attempt = 0; attempt < 4 && !IsRunning; attempt++)
            {
                try
                {
                    if (sensor == null || sensor.Status != KinectStatus.Connected)
                    {
                        lock (gate)
                        {
                            error = "sensor not connected (SDK fallback)";
                        }

                        break;
                    }

                    // An IOException from starting the sensor is recorded as busy, and that
                    // attempt waits 200 ms before the next.
                    if (!sensor.IsRunning)
                    {
                        try
                        {
                            sensor.Start();
                        }
                        catch (System.IO.IOException ioEx)
                        {
                            lock (gate)
                            {
                                error = "camera busy: " + ioEx.Message;
                            }

                            Thread.Sleep(200);
                            continue;
                        }
                    }

                    // Waits 100, 150, 200 or 250 ms on attempts 0 to 3 before touching the audio
                    // source.
                    Thread.Sleep(100 + attempt * 50);
                    KinectAudioSource source = sensor.AudioSource;
                    try
                    {
                        // Stops any earlier capture on the source; a failure there is ignored.
                        source.Stop();
                    }
                    catch
                    {
                    }

                    // Echo cancellation and noise suppression off, automatic gain on, beam steered
                    // automatically.
                    source.EchoCancellationMode = EchoCancellationMode.None;
                    source.AutomaticGainControlEnabled = true;
                    source.NoiseSuppression = false;
                    source.BeamAngleMode = BeamAngleMode.Automatic;
                    audioStream = source.Start();
                    running = true;
                    CaptureMode = "KinectSDK";
                    lock (gate)
                    {
                        deviceLabel = "KinectSDK · x" + MicGain.ToString("0.#");
                        error = string.Empty;
                    }

                    // A background thread does not keep the process alive; ReadLoop pulls from
                    // audioStream.
                    readerThread = new Thread(ReadLoop);
                    readerThread.IsBackground = true;
                    readerThread.Name = "NorteRel.SpectrumSdk";
                    readerThread.Start();
                }
                catch (Exception ex)
                {
                    lock (gate)
                    {
                        error = "SDK audio: " + ex.Message;
                        deviceLabel = "none";
                    }

                    // Releases the partly opened stream and pauses 150 ms before the next attempt.
                    CleanupAudioOnly();
                    Thread.Sleep(150);
                    continue;
                }

                break;
            }
        }

        private void OnWasapiSamples(float[] samples, int count, int sampleRateHz)
        {
            if (!running || samples == null || count < 1)
            {
                return;
            }

            // The sink gets raw, ungained samples; a non-positive rate is reported as 48000 Hz.
            EmitPcm(samples, count, sampleRateHz > 0 ? sampleRateHz : 48000);
            // Clamp example: a gain of 20 becomes 12, a gain of 0 becomes 0.1.
            float g = MicGain;
            if (g < 0.1f)
            {
                g = 0.1f;
            }

            if (g > 12f)
            {
                g = 12f;
            }

            for (int i = 0; i < count; i++)
            {
                // Gain then clip: a sample of 0.2 at gain 5 gives 1.0, and 0.3 gives 1.5, which is
                // clipped to 1.
                float v = samples[i] * g;
                if (v > 1f)
                {
                    v = 1f;
                }
                else if (v < -1f)
                {
                    v = -1f;
                }

                sampleRing[sampleWrite] = v;
                sampleWrite = (sampleWrite + 1) % sampleRing.Length;
                if (sampleCount < sampleRing.Length)
                {
                    sampleCount++;
                }
            }

            // Needs a full frame first; after that, every chunk recomputes the spectrum from the
            // newest 1024 samples.
            if (sampleCount >= FftSize)
            {
                ProcessFrame();
            }
        }
    

        public void Start()
        {
            StartWithRetry();
        }

        public void Stop()
        {
            // Clearing the flag first lets ReadLoop leave its loop at the next check; Join waits
            // at most 800 ms, and the reference is dropped either way.
            running = false;
            if (readerThread != null)
            {
                try
                {
                    readerThread.Join(800);
                }
                catch
                {
                }

                readerThread = null;
            }

            CleanupAudioOnly();
        }

        /// <summary>
        /// Releases the capture objects but keeps the sensor attached and leaves running untouched,
        /// so StartWithRetry can restart without reattaching.
        /// </summary>
        private void CleanupAudioOnly()
        {
            if (wasapi != null)
            {
                try
                {
                    wasapi.Dispose();
                }
                catch
                {
                }

                wasapi = null;
            }

            if (audioStream != null)
            {
                try
                {
                    audioStream.Dispose();
                }
                catch
                {
                }

                audioStream = null;
            }

            if (sensor != null)
            {
                try
                {
                    sensor.AudioSource.Stop();
                }
                catch
                {
                }
            }

            CaptureMode = "none";
        }

        /// <summary>
        /// Copies up to BarCount values, fewer if a destination is shorter; destPeaks may be null.
        /// </summary>
        public void CopyLevels(float[] destLevels, float[] destPeaks)
        {
            lock (gate)
            {
                int n = Math.Min(BarCount, destLevels.Length);
                Array.Copy(levels, destLevels, n);
                if (destPeaks != null)
                {
                    Array.Copy(peaks, destPeaks, Math.Min(BarCount, destPeaks.Length));
                }
            }
        }

        public void CopyWave(float[] dest)
        {
            lock (gate)
            {
                int n = Math.Min(WavePoints, dest.Length);
                Array.Copy(wave, dest, n);
            }
        }

        /// <summary>
        /// Waterfall row: 0 = newest. Copies that row's spectrum.
        /// </summary>
        public void CopyWaterfallRow(int row, float[] dest)
        {
            lock (gate)
            {
                // Maps age to ring index: waterfallRow is the next row to write, so row 0 is
                // waterfallRow - 1. With waterfallRow 3, row 5 gives -3, which wraps to 29; the
                // double modulo keeps negatives in 0–31.
                int ri = ((waterfallRow - 1 - row) % 32 + 32) % 32;
                int n = Math.Min(BarCount, dest.Length);
                for (int i = 0; i < n; i++)
                {
                    dest[i] = waterfall[ri, i];
                }
            }
        }

        public void Dispose()
        {
            // Only the sensor's audio source is stopped; the sensor itself is left running and
            // just forgotten.
            Stop();
            sensor = null;
        }

        private void ReadLoop()
        {
            byte[] buf = new byte[4096];
            // A reader that Stop gave up on leaves the flag, stream and ring to the next capture.
            while (running && readerThread == Thread.CurrentThread)
            {
                // Snapshot of the stream; null means cleanup ran, so the loop ends.
                System.IO.Stream st = audioStream;
                if (st == null)
                {
                    break;
                }

                int n;
                try
                {
                    // A read failure is recorded in error and ends the loop.
                    n = st.Read(buf, 0, buf.Length);
                }
                catch (Exception ex)
                {
                    lock (gate)
                    {
                        error = "read: " + ex.Message;
                    }

                    break;
                }

                // Fewer than two bytes cannot form a sample, so wait 5 ms and read again.
                if (n < 2)
                {
                    Thread.Sleep(5);
                    continue;
                }

                // Bytes are 16-bit little-endian signed samples, and an odd trailing byte is
                // dropped; -32768 maps to -1.0 and 32767 to just under 1.0.
                int samples = n / 2;
                float[] chunk = new float[samples];
                for (int i = 0; i < samples; i++)
                {
                    short v = (short)(buf[i * 2] | (buf[i * 2 + 1] << 8));
                    chunk[i] = v / 32768f;
                }

                // The SDK stream is reported to the sink at 16000 Hz.
                EmitPcm(chunk, samples, 16000);
                float g = MicGain;
                if (g < 0.1f)
                {
                    g = 0.1f;
                }
                if (g > 12f)
                {
                    g = 12f;
                }
                for (int i = 0; i < samples; i++)
                {
                    float v = chunk[i] * g;
                    if (v > 1f)
                    {
                        v = 1f;
                    }
                    else if (v < -1f)
                    {
                        v = -1f;
                    }

                    sampleRing[sampleWrite] = v;
                    sampleWrite = (sampleWrite + 1) % sampleRing.Length;
                    if (sampleCount < sampleRing.Length)
                    {
                        sampleCount++;
                    }
                }

                if (sampleCount >= FftSize)
                {
                    ProcessFrame();
                }
            }

            // When the current reader ends by itself, clearing the flag makes IsRunning false so
            // EnsureRunning can restart capture.
            if (readerThread == Thread.CurrentThread)
            {
                running = false;
            }
        }

        private void ProcessFrame()
        {
            // Start of the newest frame: with sampleWrite 100 and ring length 2048, (100 - 1024 +
            // 2048) % 2048 = 1124, and reads wrap from 2047 back to 0–99.
            int newest = (sampleWrite - FftSize + sampleRing.Length) % sampleRing.Length;
            for (int i = 0; i < FftSize; i++)
            {
                float s = sampleRing[(newest + i) % sampleRing.Length];
                // Windowed real input with zero imaginary part.
                fftReal[i] = s * window[i];
                fftImag[i] = 0;
            }

            float[] waveChunk = new float[WavePoints];
            // 1024 / 256 = 4, so point i is sample 4i of the frame, taken before windowing.
            int decimate = Math.Max(1, FftSize / WavePoints);
            for (int i = 0; i < WavePoints; i++)
            {
                int src = Math.Min(FftSize - 1, i * decimate);
                waveChunk[i] = sampleRing[(newest + src) % sampleRing.Length];
            }

            FftInPlace(fftReal, fftImag);

            int half = FftSize / 2;
            float[] mag = new float[half];
            // The 1e-6 floor avoids dividing by zero on silence; bars are scaled to the loudest
            // bin of this frame, so they show relative rather than absolute level.
            float maxMag = 1e-6f;
            for (int i = 0; i < half; i++)
            {
                float r = fftReal[i];
                float im = fftImag[i];
                float m = (float)Math.Sqrt(r * r + im * im);
                mag[i] = m;
                if (m > maxMag)
                {
                    maxMag = m;
                }
            }

            float[] target = new float[BarCount];
            for (int i = 0; i < BarCount; i++)
            {
                double f0 = i / (double)BarCount;
                double f1 = (i + 1) / (double)BarCount;
                // Bar edges follow a 1.6 power curve over bins 1 to 511, so low bars span few bins
                // and high bars many: bar 0 covers bin 1 only, bar 63 covers bins 498 to 510, and
                // DC bin 0 is never used.
                int b0 = 1 + (int)(Math.Pow(f0, 1.6) * (half - 2));
                int b1 = 1 + (int)(Math.Pow(f1, 1.6) * (half - 2));
                // Each bar covers at least one bin; bar 0's computed end would otherwise equal its
                // start.
                if (b1 <= b0)
                {
                    b1 = b0 + 1;
                }

                if (b1 > half)
                {
                    b1 = half;
                }

                double sum = 0;
                int n = 0;
                for (int b = b0; b < b1; b++)
                {
                    sum += mag[b];
                    n++;
                }

                // Mean of the bar's bins divided by the frame maximum, then a 0.55 power that
                // lifts quiet bands, times 1.35 and capped at 1; a norm of 0.5 gives 0.68 × 1.35 ≈
                // 0.92.
                float norm = n > 0 ? (float)(sum / n) / maxMag : 0f;
                target[i] = Math.Min(1f, (float)Math.Pow(norm, 0.55) * 1.35f);
            }

            lock (gate)
            {
                for (int i = 0; i < BarCount; i++)
                {
                    float prev = levels[i];
                    float t = target[i];
                    // Fast attack, softer release (predictable animation).
                    levels[i] = t > prev ? (prev * 0.25f + t * 0.75f) : (prev * 0.78f + t * 0.22f);
                    // Peaks latch the highest level, then fall 0.025 per frame but never below the
                    // level; a peak of 0.9 over a steady level of 0.5 takes 16 frames to meet it.
                    if (levels[i] >= peaks[i])
                    {
                        peaks[i] = levels[i];
                    }
                    else
                    {
                        peaks[i] = Math.Max(levels[i], peaks[i] - 0.025f);
                    }

                    // Each frame's levels fill the current waterfall row before the row index
                    // advances.
                    waterfall[waterfallRow, i] = levels[i];
                }

                Array.Copy(waveChunk, wave, WavePoints);
                waterfallRow = (waterfallRow + 1) % 32;
            }
        }

        /// <summary>
        /// Iterative radix-2 Cooley–Tukey transform in place; the length must be a power of two and
        /// both arrays must have the same length.
        /// </summary>
        private static void FftInPlace(float[] re, float[] im)
        {
            int n = re.Length;
            int j = 0;
            // Reorders the input into bit-reversed index order; j tracks the bit reversal of i,
            // and swapping only when i < j exchanges each pair once.
            for (int i = 0; i < n - 1; i++)
            {
                if (i < j)
                {
                    float tr = re[i];
                    re[i] = re[j];
                    re[j] = tr;
                    float ti = im[i];
                    im[i] = im[j];
                    im[j] = ti;
                }

                int m = n >> 1;
                while (m != 0 && j >= m)
                {
                    j -= m;
                    m >>= 1;
                }

                j += m;
            }

            // Butterfly stages of length 2, 4, and so on up to n; the twiddle factor is advanced
            // by multiplying with e^(-2πi/len) instead of calling Cos and Sin for every k.
            for (int len = 2; len <= n; len <<= 1)
            {
                double ang = -2 * Math.PI / len;
                float wLenR = (float)Math.Cos(ang);
                float wLenI = (float)Math.Sin(ang);
                for (int i = 0; i < n; i += len)
                {
                    float wr = 1;
                    float wi = 0;
                    int half = len >> 1;
                    for (int k = 0; k < half; k++)
                    {
                        int a = i + k;
                        int b = a + half;
                        // cur = w · x[b]; then x[b] becomes x[a] - cur and x[a] becomes x[a] +
                        // cur.
                        float curR = wr * re[b] - wi * im[b];
                        float curI = wr * im[b] + wi * re[b];
                        re[b] = re[a] - curR;
                        im[b] = im[a] - curI;
                        re[a] = re[a] + curR;
                        im[a] = im[a] + curI;
                        float nr = wr * wLenR - wi * wLenI;
                        wi = wr * wLenI + wi * wLenR;
                        wr = nr;
                    }
                }
            }
        }
    }
}
