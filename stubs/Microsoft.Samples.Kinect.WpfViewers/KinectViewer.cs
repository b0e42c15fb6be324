// Stand-in for the Kinect sensor viewer library (a renderer no registry serves): the viewers take
// the sensor manager and the mirror flag the program binds, and draw nothing.
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Samples.Kinect.WpfViewers
{
    public abstract class KinectViewer : UserControl
    {
        public static readonly DependencyProperty KinectSensorManagerProperty =
            DependencyProperty.Register(
                "KinectSensorManager",
                typeof(KinectSensorManager),
                typeof(KinectViewer),
                new PropertyMetadata(null));

        public static readonly DependencyProperty FlipHorizontallyProperty =
            DependencyProperty.Register(
                "FlipHorizontally",
                typeof(bool),
                typeof(KinectViewer),
                new PropertyMetadata(false));

        public KinectSensorManager KinectSensorManager
        {
            get { return (KinectSensorManager)GetValue(KinectSensorManagerProperty); }
            set { SetValue(KinectSensorManagerProperty, value); }
        }

        public bool FlipHorizontally
        {
            get { return (bool)GetValue(FlipHorizontallyProperty); }
            set { SetValue(FlipHorizontallyProperty, value); }
        }
    }

    public class KinectDepthViewer : KinectViewer
    {
    }

    public class KinectColorViewer : KinectViewer
    {
    }

    public class KinectSkeletonViewer : KinectViewer
    {
    }
}
