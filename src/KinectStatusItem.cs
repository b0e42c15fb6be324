/*
 * Simple record pairing a sensor id with its Microsoft.Kinect KinectStatus and the time that
 * status was recorded.
 */
using System;
using Microsoft.Kinect;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    public class KinectStatusItem
    {
        public KinectStatusItem()
        {
        }

        public string Id
        {
            get;
            set;
        }

        public KinectStatus Status
        {
            get;
            set;
        }

        public DateTime DateTime
        {
            get;
            set;
        }
    }
}
