/*
 * Checks that without WMI, DisplayBrightness.TryGet returns false and leaves a non-empty reason in
 * LastError.
 */
using Xunit;

namespace Microsoft.Samples.Kinect.KinectExplorer.Tests
{
    public class DisplayBrightnessTests
    {
        [Fact]
        public void WithoutWmiBrightnessReadsFailQuietlyWithTheReason()
        {
            int percent;
            Assert.False(DisplayBrightness.TryGet(out percent));
            Assert.False(string.IsNullOrEmpty(DisplayBrightness.LastError));
        }
    }
}
