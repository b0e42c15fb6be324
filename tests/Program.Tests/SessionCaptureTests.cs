/*
 * Checks SessionCapture: the probe run that decides whether a folder can be written, a manually
 * chosen folder and which files count as captures, and the guard that stops automatic probing when
 * a probe marker is left behind. Its members are static, so the manual folder is reset in a
 * finally block.
 */
using System.IO;
using Xunit;

namespace Microsoft.Samples.Kinect.KinectExplorer.Tests
{
    public class SessionCaptureTests
    {
        public SessionCaptureTests()
        {
            Sandbox.Enter();
        }

        [Fact]
        public void ProbeProcessPassesAWritableFolderAndFailsOthers()
        {
            string folder = Path.Combine(Sandbox.NewFolder(), "card");
            // The card folder does not exist yet; the probe creates it, returns 0 and leaves
            // nothing in it.
            Assert.Equal(0, SessionCapture.RunProbeProcess(new[] { "--captures-probe", folder }));
            Assert.Empty(Directory.GetFileSystemEntries(folder));

            string file = Path.Combine(Sandbox.NewFolder(), "a-file");
            File.WriteAllText(file, "x");
            // A path below a file cannot be made, and a missing folder argument also fails; both
            // give exit code 1.
            Assert.Equal(1, SessionCapture.RunProbeProcess(new[] { "--captures-probe", Path.Combine(file, "below") }));
            Assert.Equal(1, SessionCapture.RunProbeProcess(new[] { "--captures-probe" }));
        }

        [Fact]
        public void ChosenFolderIsUsedAndOnlyCaptureFilesAreCountedAndCleared()
        {
            string folder = Sandbox.NewFolder();
            SessionCapture.NotePreferredDirectory(folder);
            try
            {
                Assert.Equal(folder, SessionCapture.CapturesDirectory);
                Assert.True(SessionCapture.IsManualDirectory);
                Assert.Equal("manual", SessionCapture.SourceLabel);

                // Captures are snap_ names ending .png and rec_ names ending .mp4, .avi or .wav; a
                // .jpg snapshot, a .txt recording, a png without the prefix and a directory with a
                // capture name are left out.
                string[] captures = { "snap_20260101_120000.png", "rec_1.mp4", "rec_1.avi", "rec_1.wav" };
                string[] others = { "notes.txt", "snap_1.jpg", "rec_1.txt", "photo.png" };
                foreach (string name in captures)
                {
                    File.WriteAllText(Path.Combine(folder, name), "x");
                }
                foreach (string name in others)
                {
                    File.WriteAllText(Path.Combine(folder, name), "x");
                }
                Directory.CreateDirectory(Path.Combine(folder, "rec_dir.mp4"));

                // Counting also updates the cached count, which clearing sets back to 0.
                Assert.Equal(4, SessionCapture.CountCaptureFiles());
                Assert.Equal(4, SessionCapture.CachedFileCount);

                string cleared;
                int locked;
                // Clearing returns the number deleted and reports the folder it cleared and how
                // many files were locked.
                Assert.Equal(4, SessionCapture.ClearCaptureFiles(out cleared, out locked));
                Assert.Equal(folder, cleared);
                Assert.Equal(0, locked);
                Assert.Equal(0, SessionCapture.CachedFileCount);
                foreach (string name in others)
                {
                    Assert.True(File.Exists(Path.Combine(folder, name)), name);
                }
                Assert.True(Directory.Exists(Path.Combine(folder, "rec_dir.mp4")));
            }
            finally
            {
                SessionCapture.NotePreferredDirectory(null);
            }
            Assert.False(SessionCapture.IsManualDirectory);
            Assert.NotEqual(folder, SessionCapture.CapturesDirectory);
        }

        [Fact]
        public void LeftoverProbeMarkerSuspendsAutoProbingUntilCleared()
        {
            Directory.CreateDirectory(LicenseService.LicenseDirectory);
            string marker = Path.Combine(LicenseService.LicenseDirectory, "captures-probe.running");
            File.WriteAllText(marker, "x");

            // A marker left from an earlier probe makes startup report checking and suspend
            // automatic probing, with a note pointing to Settings → Defaults.
            SessionCapture.PrepareStartup();
            Assert.Equal("checking", SessionCapture.SourceLabel);
            Assert.True(SessionCapture.AutoProbeSuspended);
            Assert.Contains("Settings → Defaults", SessionCapture.StatusNote);

            SessionCapture.ClearProbeGuard();
            Assert.False(SessionCapture.AutoProbeSuspended);
            Assert.False(File.Exists(marker));
        }
    }
}
