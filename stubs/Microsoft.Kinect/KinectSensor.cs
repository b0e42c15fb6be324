// Stand-in for the Kinect for Windows v1 runtime (a device no registry serves). It holds only
// what the program calls, plus the hooks a test needs to play the device's part. On Windows the
// real Microsoft.Kinect from the Kinect for Windows SDK 1.8 replaces it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Kinect
{
    public enum KinectStatus
    {
        Disconnected,
        Connected,
        Initializing,
        Error,
        NotPowered,
        NotReady,
        DeviceNotGenuine,
        DeviceNotSupported,
        InsufficientBandwidth
    }

    public enum ColorImageFormat
    {
        InfraredResolution640x480Fps30
    }

    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(KinectSensor sensor, KinectStatus status)
        {
            Sensor = sensor;
            Status = status;
        }

        public KinectSensor Sensor { get; private set; }

        public KinectStatus Status { get; private set; }
    }

    /// <summary>
    /// The sensors plugged in. It starts empty, as on a machine with no sensor.
    /// </summary>
    public sealed class KinectSensorCollection : IEnumerable<KinectSensor>
    {
        private readonly List<KinectSensor> sensors = new List<KinectSensor>();

        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        /// <summary>Test hook: plugs a sensor in.</summary>
        public void Add(KinectSensor sensor)
        {
            lock (sensors)
            {
                sensors.Add(sensor);
            }
        }

        public IEnumerator<KinectSensor> GetEnumerator()
        {
            // A copy, so a handler may plug a sensor in while the program enumerates.
            lock (sensors)
            {
                return new List<KinectSensor>(sensors).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void RaiseStatusChanged(KinectSensor sensor, KinectStatus status)
        {
            EventHandler<StatusChangedEventArgs> handler = StatusChanged;
            if (handler != null)
            {
                handler(this, new StatusChangedEventArgs(sensor, status));
            }
        }
    }

    public sealed class KinectSensor
    {
        private static readonly KinectSensorCollection Sensors = new KinectSensorCollection();
        private KinectStatus status;

        /// <summary>Test hook: a sensor that is not yet in KinectSensors.</summary>
        public KinectSensor(string deviceConnectionId, KinectStatus status)
        {
            DeviceConnectionId = deviceConnectionId;
            this.status = status;
            AudioSource = new KinectAudioSource();
        }

        public static KinectSensorCollection KinectSensors
        {
            get { return Sensors; }
        }

        // No device, so no skeleton frame is ever raised.
#pragma warning disable 67
        public event EventHandler<SkeletonFrameReadyEventArgs> SkeletonFrameReady;
#pragma warning restore 67

        public string DeviceConnectionId { get; private set; }

        public bool IsRunning { get; private set; }

        public KinectAudioSource AudioSource { get; private set; }

        /// <summary>
        /// Setting it is the test's hook for plugging, powering or pulling the device; it raises
        /// KinectSensors.StatusChanged as the runtime does.
        /// </summary>
        public KinectStatus Status
        {
            get
            {
                return status;
            }

            set
            {
                status = value;
                if (value != KinectStatus.Connected)
                {
                    IsRunning = false;
                }

                Sensors.RaiseStatusChanged(this, value);
            }
        }

        public void Start()
        {
            if (status != KinectStatus.Connected)
            {
                throw new InvalidOperationException("Kinect sensor is not connected");
            }

            IsRunning = true;
        }

        public void Stop()
        {
            IsRunning = false;
            AudioSource.Stop();
        }
    }
}
