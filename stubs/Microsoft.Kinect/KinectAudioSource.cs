// Stand-in for the Kinect for Windows v1 runtime's microphone array (see KinectSensor.cs). The
// audio is whatever 16-bit mono 16 kHz PCM a test hands in; the angles change when a test sets
// them.
using System;
using System.IO;

namespace Microsoft.Kinect
{
    public enum EchoCancellationMode
    {
        None
    }

    public enum BeamAngleMode
    {
        Automatic
    }

    public class BeamAngleChangedEventArgs : EventArgs
    {
        public BeamAngleChangedEventArgs(double angle)
        {
            Angle = angle;
        }

        public double Angle { get; private set; }
    }

    public class SoundSourceAngleChangedEventArgs : EventArgs
    {
        public SoundSourceAngleChangedEventArgs(double angle, double confidenceLevel)
        {
            Angle = angle;
            ConfidenceLevel = confidenceLevel;
        }

        public double Angle { get; private set; }

        public double ConfidenceLevel { get; private set; }
    }

    public sealed class KinectAudioSource
    {
        private double beamAngle;
        private double soundSourceAngle;

        public event EventHandler<BeamAngleChangedEventArgs> BeamAngleChanged;

        public event EventHandler<SoundSourceAngleChangedEventArgs> SoundSourceAngleChanged;

        public EchoCancellationMode EchoCancellationMode { get; set; }

        public bool AutomaticGainControlEnabled { get; set; }

        public bool NoiseSuppression { get; set; }

        public BeamAngleMode BeamAngleMode { get; set; }

        /// <summary>Test hook: the PCM (16-bit mono, 16 kHz) that Start hands out.</summary>
        public Stream PcmStream { get; set; }

        /// <summary>Test hook: the confidence reported with the next source angle.</summary>
        public double SoundSourceAngleConfidence { get; set; }

        /// <summary>Setting it is a test's hook and raises BeamAngleChanged.</summary>
        public double BeamAngle
        {
            get
            {
                return beamAngle;
            }

            set
            {
                beamAngle = value;
                EventHandler<BeamAngleChangedEventArgs> handler = BeamAngleChanged;
                if (handler != null)
                {
                    handler(this, new BeamAngleChangedEventArgs(value));
                }
            }
        }

        /// <summary>Setting it is a test's hook and raises SoundSourceAngleChanged.</summary>
        public double SoundSourceAngle
        {
            get
            {
                return soundSourceAngle;
            }

            set
            {
                soundSourceAngle = value;
                EventHandler<SoundSourceAngleChangedEventArgs> handler = SoundSourceAngleChanged;
                if (handler != null)
                {
                    handler(this, new SoundSourceAngleChangedEventArgs(value, SoundSourceAngleConfidence));
                }
            }
        }

        public Stream Start()
        {
            return PcmStream ?? new MemoryStream();
        }

        public void Stop()
        {
        }
    }
}
