/*
 * Reads and sets panel brightness through WMI's root\WMI namespace. Each method acts on the first
 * instance its query returns and reports success as a bool, with the reason for a failure kept in
 * LastError.
 */
using System;
using System.Management;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    /// <summary>
    /// The built-in panel's brightness through WMI. Any failure gives false and keeps the
    /// message in LastError, and the Settings row then hides.
    /// </summary>
    public static class DisplayBrightness
    {
        private const string Scope = @"root\WMI";

        /// <summary>
        /// Only written on failure, so after a success it still holds the previous message.
        /// </summary>
        public static string LastError { get; private set; }

        public static bool TryGet(out int percent)
        {
            percent = 0;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    Scope, "SELECT CurrentBrightness FROM WmiMonitorBrightness"))
                {
                    // Only the first monitor is read; the return inside the loop ends the search.
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        percent = Convert.ToInt32(mo["CurrentBrightness"]);
                        return true;
                    }
                }
                // Reached only when the query ran but returned no instances.
                LastError = "no WMI brightness monitor";
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            return false;
        }

        public static bool TrySet(int percent)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    Scope, "SELECT * FROM WmiMonitorBrightnessMethods"))
                {
                    // Like TryGet, only the first instance is changed before returning.
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        // Arguments are the timeout in seconds and the level.
                        mo.InvokeMethod("WmiSetBrightness", new object[] { (uint)1, (byte)percent });
                        return true;
                    }
                }
                LastError = "no WMI brightness method";
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            return false;
        }
    }
}
