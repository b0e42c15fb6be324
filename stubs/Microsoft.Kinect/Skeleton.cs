// Stand-in for the Kinect for Windows v1 runtime's skeleton stream (see KinectSensor.cs). Without
// a device no frame arrives, so these types only carry what the program reads.
using System;

namespace Microsoft.Kinect
{
    public enum SkeletonTrackingState
    {
        NotTracked,
        PositionOnly,
        Tracked
    }

    public enum JointTrackingState
    {
        NotTracked,
        Inferred,
        Tracked
    }

    /// <summary>
    /// The SDK's JointType has twenty joints, and in it Spine and Head do not have the values 0 and
    /// 1 they get here; this stub has only these two.
    /// </summary>
    public enum JointType
    {
        Spine,
        Head
    }

    public struct Joint
    {
        public JointTrackingState TrackingState { get; set; }
    }

    public sealed class JointCollection
    {
        private readonly Joint[] joints = new Joint[Enum.GetValues(typeof(JointType)).Length];

        public Joint this[JointType jointType]
        {
            get { return joints[(int)jointType]; }
            set { joints[(int)jointType] = value; }
        }
    }

    public class Skeleton
    {
        public Skeleton()
        {
            Joints = new JointCollection();
        }

        public SkeletonTrackingState TrackingState { get; set; }

        public JointCollection Joints { get; private set; }
    }

    public sealed class SkeletonFrame : IDisposable
    {
        private readonly Skeleton[] skeletons;

        internal SkeletonFrame(Skeleton[] skeletons)
        {
            this.skeletons = skeletons;
        }

        public int SkeletonArrayLength
        {
            get { return skeletons.Length; }
        }

        public void CopySkeletonDataTo(Skeleton[] destination)
        {
            Array.Copy(skeletons, destination, Math.Min(skeletons.Length, destination.Length));
        }

        public void Dispose()
        {
        }
    }

    public class SkeletonFrameReadyEventArgs : EventArgs
    {
        private readonly SkeletonFrame frame;

        internal SkeletonFrameReadyEventArgs(SkeletonFrame frame)
        {
            this.frame = frame;
        }

        public SkeletonFrame OpenSkeletonFrame()
        {
            return frame;
        }
    }
}
