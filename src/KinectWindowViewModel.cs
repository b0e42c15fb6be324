using Microsoft.Samples.Kinect.WpfViewers;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    /// <summary>
    /// The DataContext of KinectWindow. Its viewers bind to this sensor manager.
    /// </summary>
    public class KinectWindowViewModel
    {
        public KinectSensorManager KinectSensorManager
        {
            get;
            set;
        }
    }
}
