// Stand-in for the Kinect sensor viewer library (a renderer no registry serves): it keeps the
// settings the program gives it and draws nothing.
using System.Windows;
using Microsoft.Kinect;

namespace Microsoft.Samples.Kinect.WpfViewers
{
    public class KinectSensorManager : DependencyObject
    {
        public static readonly DependencyProperty KinectSensorProperty =
            DependencyProperty.Register(
                "KinectSensor",
                typeof(KinectSensor),
                typeof(KinectSensorManager),
                new PropertyMetadata(null));

        public KinectSensor KinectSensor
        {
            get { return (KinectSensor)GetValue(KinectSensorProperty); }
            set { SetValue(KinectSensorProperty, value); }
        }

        public KinectStatus KinectSensorStatus { get; set; }

        public bool SkeletonStreamEnabled { get; set; }

        public bool DepthStreamEnabled { get; set; }

        public bool ColorStreamEnabled { get; set; }

        public ColorImageFormat ColorFormat { get; set; }
    }
}
