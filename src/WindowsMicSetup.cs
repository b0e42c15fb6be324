using NAudio.CoreAudioApi;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    /// <summary>
    /// Puts the Kinect microphone array in a state the spectrum can hear: unmuted, full level.
    /// </summary>
    public static class WindowsMicSetup
    {
        /// <summary>
        /// Returns one line for the log. Throws where Windows audio cannot be reached; both
        /// callers catch that and log the message.
        /// </summary>
        public static string ApplyKinectCommunicationsDefaults()
        {
            using (MMDeviceEnumerator devices = new MMDeviceEnumerator())
            {
                MMDevice kinect = WasapiMicCapture.FindKinectCapture(devices);
                if (kinect == null)
                {
                    return "Windows mic setup: no Kinect microphone found";
                }
                using (kinect)
                {
                    kinect.AudioEndpointVolume.Mute = false;
                    kinect.AudioEndpointVolume.MasterVolumeLevelScalar = 1f;
                    return "Windows mic setup: " + kinect.FriendlyName + " unmuted, level 100%";
                }
            }
        }
    }
}
