/*
 * Opens a WASAPI capture on the first active endpoint whose name contains "Kinect", or else the
 * default console capture device, and averages every incoming buffer down to mono floats before
 * passing it to the callback given to Start. The wave format is read once in Start and drives the
 * byte layout in the data handler. A stop clears the running flag, and Dispose stops capture and
 * then releases capture, device and enumerator.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    /// <summary>
    /// Shared-mode WASAPI capture from the Kinect microphone array, else the default capture
    /// endpoint. Buffers are handed on as mono floats at the endpoint's sample rate.
    /// </summary>
    public sealed class WasapiMicCapture : IDisposable
    {
        private MMDeviceEnumerator enumerator;
        private MMDevice device;
        private WasapiCapture capture;
        /// <summary>
        /// Set once in Start; OnDataAvailable uses it to split bytes into frames and channels.
        /// </summary>
        private WaveFormat format;
        private Action<float[], int, int> onSamples;
        /// <summary>
        /// Written by Start, Dispose and the stop handler, and read through IsRunning.
        /// </summary>
        private volatile bool running;

        public bool IsRunning { get { return running; } }
        public string Error { get; private set; }
        public string DeviceName { get; private set; }

        /// <summary>
        /// Returns false with Error set when anything fails, including where Windows audio does
        /// not exist; SpectrumService then falls back to the Kinect stream.
        /// </summary>
        public bool Start(Action<float[], int, int> onSamples)
        {
            try
            {
                this.onSamples = onSamples;
                enumerator = new MMDeviceEnumerator();
                // When there is neither a Kinect endpoint nor a default device, the resulting
                // exception ends in the catch below.
                device = FindKinectCapture(enumerator)
                    ?? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
                DeviceName = device.FriendlyName;
                capture = new WasapiCapture(device);
                format = capture.WaveFormat;
                capture.DataAvailable += OnDataAvailable;
                capture.RecordingStopped += OnRecordingStopped;
                capture.StartRecording();
                // Set only after StartRecording returned without throwing.
                running = true;
                Error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                // Releases whatever was created before the failure; Dispose checks each field for
                // null.
                Dispose();
                return false;
            }
        }

        /// <summary>
        /// The active capture endpoint whose name contains "Kinect", or null.
        /// </summary>
        internal static MMDevice FindKinectCapture(MMDeviceEnumerator devices)
        {
            foreach (MMDevice d in devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                if (d.FriendlyName != null && d.FriendlyName.IndexOf("Kinect", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return d;
                }
            }
            return null;
        }

        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            // Guards the division below when the format reports zero channels.
            int channels = Math.Max(1, format.Channels);
            int bytesPerSample = format.BitsPerSample / 8;
            // Only 16- and 32-bit samples are handled; any other width drops the whole buffer
            // without a callback.
            if (bytesPerSample != 2 && bytesPerSample != 4)
            {
                return;
            }
            // For example, 3840 bytes of 32-bit stereo give 3840 / (4 * 2) = 480 frames; the bytes
            // of any partial frame are ignored.
            int frames = e.BytesRecorded / (bytesPerSample * channels);
            float[] mono = new float[frames];
            for (int f = 0; f < frames; f++)
            {
                float sum = 0;
                for (int c = 0; c < channels; c++)
                {
                    // Samples are interleaved: in 32-bit stereo, frame 10 channel 1 starts at (20
                    // + 1) * 4 = 84.
                    int o = (f * channels + c) * bytesPerSample;
                    // Shared mode delivers 32-bit float; 16-bit endpoints deliver PCM.
                    sum += bytesPerSample == 4
                        ? BitConverter.ToSingle(e.Buffer, o)
                        : BitConverter.ToInt16(e.Buffer, o) / 32768f;
                }
                // Averaging keeps two in-phase full-scale channels at 1.0 rather than 2.0.
                mono[f] = sum / channels;
            }
            // Reading the field once means a Dispose that clears it after the check cannot null
            // the delegate before the call; empty buffers are not passed on.
            Action<float[], int, int> sink = onSamples;
            if (sink != null && frames > 0)
            {
                sink(mono, frames, format.SampleRate);
            }
        }

        private void OnRecordingStopped(object sender, StoppedEventArgs e)
        {
            running = false;
            // A normal stop carries no exception and leaves Error as it was.
            if (e.Exception != null)
            {
                Error = e.Exception.Message;
            }
        }

        public void Dispose()
        {
            running = false;
            // Cleared first, so buffers still arriving during the stop reach no callback.
            onSamples = null;
            if (capture != null)
            {
                try
                {
                    // Failures here are swallowed so the device and enumerator below are still
                    // released.
                    capture.StopRecording();
                    capture.Dispose();
                }
                catch
                {
                    // ignore
                }
                capture = null;
            }
            if (device != null)
            {
                device.Dispose();
                device = null;
            }
            if (enumerator != null)
            {
                enumerator.Dispose();
                enumerator = null;
            }
        }
    }
}
