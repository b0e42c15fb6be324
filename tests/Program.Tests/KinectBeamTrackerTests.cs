/*
 * Drives KinectBeamTracker through the stub audio source, whose angle setters raise the events the
 * device would.
 */
using Microsoft.Kinect;
using Xunit;

namespace Microsoft.Samples.Kinect.KinectExplorer.Tests
{
    public class KinectBeamTrackerTests
    {
        [Fact]
        public void SummaryFollowsTheSensorsAnglesUntilStopped()
        {
            KinectSensor sensor = new KinectSensor("beam", KinectStatus.Connected);
            sensor.AudioSource.BeamAngle = 10;
            sensor.AudioSource.SoundSourceAngleConfidence = 0.5;
            sensor.AudioSource.SoundSourceAngle = -20;

            using (KinectBeamTracker tracker = new KinectBeamTracker())
            {
                tracker.Attach(sensor);
                // The angles were set before Attach, so the tracker reads the current values at
                // once; confidence 0.5 shows as 50%.
                Assert.Equal("beam 10° · src -20° · conf 50%", tracker.Summary);

                int changes = 0;
                tracker.Changed += delegate { changes++; };
                sensor.AudioSource.SoundSourceAngleConfidence = 0.8;
                sensor.AudioSource.SoundSourceAngle = 30;
                // Only the angle setter raises an event; setting the confidence alone does not, so
                // one change is counted.
                Assert.Equal(1, changes);
                Assert.Equal("beam 10° · src 30° · conf 80%", tracker.Summary);

                tracker.Stop();
                Assert.Equal("beam —", tracker.Summary);
            }
        }
    }
}
