/*
 * Follows where the Kinect microphone array is steering without keeping any audio. Attach swaps
 * sensors and starts tracking only when the new sensor is connected. Start sets the sensor's audio
 * source to automatic beam steering, subscribes to its angle events, opens the audio stream and
 * starts a background thread that reads and discards the stream. Start and the two event handlers
 * update the angle properties and raise Changed, and Summary formats those properties for display.
 * Stop releases the handlers, thread, stream and audio source; Dispose also drops the sensor, so
 * later Start calls do nothing.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Kinect;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    /// <summary>
    /// Kinect microphone beam steering while capturing (no sound recording).
    /// Beam/SoundSource events drive the device; we also drain AudioStream so
    /// the audio pipeline keeps running.
    /// </summary>
    public sealed class KinectBeamTracker : IDisposable
    {
        private KinectSensor sensor;
        private Stream audioStream;
        private Thread drainThread;
        /// <summary>
        /// Volatile because the drain thread polls it while Stop clears it from another thread.
        /// </summary>
        private volatile bool running;

        public double BeamAngle { get; private set; }
        public double SoundSourceAngle { get; private set; }
        public double Confidence { get; private set; }
        public bool IsRunning => running;

        public string Summary
        {
            get
            {
                if (!running) return "beam —";
                // Confidence is scaled from a fraction: 0.734 becomes 73 and shows as "conf 73%".
                var conf = (int)Math.Round(Confidence * 100.0);
                return "beam " + BeamAngle.ToString("0") + "° · src "
                       + SoundSourceAngle.ToString("0") + "° · conf " + conf + "%";
            }
        }

        /// <summary>
        /// Raised on whatever thread fired the sensor event or called Start, which need not be the
        /// UI thread.
        /// </summary>
        public event EventHandler Changed;

        public void Attach(KinectSensor newSensor)
        {
            // Stop runs first, so the old sensor's handlers, thread and stream are released before
            // the field is overwritten. A null or disconnected sensor is still stored, but it is
            // not started.
            Stop();
            sensor = newSensor;
            if (newSensor != null && newSensor.Status == KinectStatus.Connected)
            {
                Start();
            }
        }

        public void Start()
        {
            // A second Start while running returns here, so this path never subscribes the
            // handlers twice.
            if (running || sensor == null) return;

            try
            {
                if (!sensor.IsRunning) sensor.Start();
                var src = sensor.AudioSource;
                // The source is stopped before its settings change; an exception here, for example
                // when it was not started, is ignored.
                try { src.Stop(); } catch { }
                src.EchoCancellationMode = EchoCancellationMode.None;
                src.AutomaticGainControlEnabled = true;
                src.NoiseSuppression = false;
                // In automatic mode the device picks the beam direction, and BeamAngleChanged
                // reports each new angle.
                src.BeamAngleMode = BeamAngleMode.Automatic;
                src.BeamAngleChanged += OnBeamAngleChanged;
                src.SoundSourceAngleChanged += OnSoundSourceAngleChanged;

                audioStream = src.Start();
                // Initial values are read right after the stream opens, so Summary has numbers
                // before the first event arrives.
                BeamAngle = src.BeamAngle;
                SoundSourceAngle = src.SoundSourceAngle;
                Confidence = src.SoundSourceAngleConfidence;
                // The flag must be set before the drain thread starts, or its loop condition would
                // fail at once and the thread would exit.
                running = true;

                drainThread = new Thread(DrainLoop) { IsBackground = true, Name = "NorteRel.BeamDrain" };
                drainThread.Start();

                RaiseChanged();
            }
            catch
            {
                // Any setup failure goes through Stop, which undoes whatever steps had succeeded
                // and leaves running false.
                Stop();
            }
        }

        public void Stop()
        {
            // Clearing the flag first lets the drain loop end at its next check; a Read that is
            // blocked can delay that, so the Join below waits at most 500 ms.
            running = false;
            if (sensor != null)
            {
                try
                {
                    sensor.AudioSource.BeamAngleChanged -= OnBeamAngleChanged;
                    sensor.AudioSource.SoundSourceAngleChanged -= OnSoundSourceAngleChanged;
                }
                catch
                {
                }
            }

            if (drainThread != null)
            {
                try { drainThread.Join(500); } catch { }
                drainThread = null;
            }

            if (audioStream != null)
            {
                try { audioStream.Dispose(); } catch { }
                audioStream = null;
            }

            if (sensor != null)
            {
                try { sensor.AudioSource.Stop(); } catch { }
            }
        }

        public void Dispose()
        {
            Stop();
            // With no sensor, Start returns immediately until Attach supplies a new one.
            sensor = null;
        }

        private void DrainLoop()
        {
            var buf = new byte[4096];
            // A thread that Stop gave up on leaves the flag and stream to the one Start made next.
            while (running && drainThread == Thread.CurrentThread)
            {
                // Copied to a local so that Stop nulling the field between the check and the Read
                // cannot cause a null dereference.
                var s = audioStream;
                if (s == null) break;
                try
                {
                    // The bytes are thrown away; reading only keeps the audio pipeline moving. A
                    // read of zero or fewer bytes sleeps 5 ms instead of spinning.
                    var n = s.Read(buf, 0, buf.Length);
                    if (n <= 0)
                    {
                        Thread.Sleep(5);
                    }
                }
                catch
                {
                    break;
                }
            }
            // Only the current drain thread clears the flag, so a read error makes IsRunning false
            // while an abandoned thread leaves it alone.
            if (drainThread == Thread.CurrentThread) running = false;
        }

        private void OnBeamAngleChanged(object sender, BeamAngleChangedEventArgs e)
        {
            BeamAngle = e.Angle;
            RaiseChanged();
        }

        private void OnSoundSourceAngleChanged(object sender, SoundSourceAngleChangedEventArgs e)
        {
            SoundSourceAngle = e.Angle;
            Confidence = e.ConfidenceLevel;
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            // Copied to a local so an unsubscribe on another thread between the null check and the
            // call cannot cause a null reference.
            var h = Changed;
            if (h != null) h(this, EventArgs.Empty);
        }
    }
}
