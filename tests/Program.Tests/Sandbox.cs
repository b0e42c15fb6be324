using System;
using System.IO;
using Xunit;

// The parts under test keep static state and share one data folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Microsoft.Samples.Kinect.KinectExplorer.Tests
{
    /// <summary>
    /// Points the program's data folder (settings, licence state, captures) at a temporary
    /// folder, so no test touches the real one. Under Mono that folder follows XDG_DATA_HOME.
    /// </summary>
    internal static class Sandbox
    {
        private static readonly string Root = Create();

        /// <summary>Call before the first use of the program's data folder.</summary>
        public static void Enter()
        {
            if (!LicenseService.LicenseDirectory.StartsWith(Root, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The program's data folder could not be moved for the tests");
            }
        }

        /// <summary>A new empty folder below the sandbox.</summary>
        public static string NewFolder()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string Create()
        {
            string root = Path.Combine(Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            return root;
        }
    }
}
