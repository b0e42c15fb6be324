/*
 * Checks AppSettings three ways: a Save then Load round trip of every field, Clamp pulling
 * out-of-range values to the edges of each setting's range, and Load giving defaults when the
 * settings file is unreadable. Each test first runs Sandbox.Enter, so the file lives in a
 * temporary data folder.
 */
using System.IO;
using Xunit;

namespace Microsoft.Samples.Kinect.KinectExplorer.Tests
{
    public class AppSettingsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this check runs before every one; it
        /// throws if the data folder was not moved into the sandbox.
        /// </summary>
        public AppSettingsTests()
        {
            Sandbox.Enter();
        }

        [Fact]
        public void LoadGivesBackWhatSaveWrote()
        {
            AppSettings saved = new AppSettings
            {
                SpectrumEnabled = false,
                SpectrumStyle = "waterfall",
                MicGain = 7.5,
                DrakeVoxEnabled = false,
                DrakeVoxOnDetect = false,
                DrakeVoxTtsEnabled = false,
                MirrorEnabled = true,
                MaxPlayers = 5,
                SensitivityPercent = 70,
                BrightnessPercent = 40,
                CapturesDirectory = "/media/card/captures"
            };
            saved.Save();

            AppSettings loaded = AppSettings.Load();
            Assert.False(loaded.SpectrumEnabled);
            Assert.Equal("waterfall", loaded.SpectrumStyle);
            Assert.Equal(7.5, loaded.MicGain);
            Assert.False(loaded.DrakeVoxEnabled);
            Assert.False(loaded.DrakeVoxOnDetect);
            Assert.False(loaded.DrakeVoxTtsEnabled);
            Assert.True(loaded.MirrorEnabled);
            Assert.Equal(5, loaded.MaxPlayers);
            Assert.Equal(70, loaded.SensitivityPercent);
            Assert.Equal(40, loaded.BrightnessPercent);
            Assert.Equal("/media/card/captures", loaded.CapturesDirectory);
        }

        [Fact]
        public void ClampBringsValuesIntoTheSettingsRanges()
        {
            // Ranges as the asserts show them: players 1 to 6, sensitivity 25 to 95, gain 1 to 10,
            // brightness -1 to 100; so 0 becomes 1, 5 becomes 25, 0.2 becomes 1 and -9 becomes -1.
            AppSettings low = new AppSettings { MaxPlayers = 0, SensitivityPercent = 5, MicGain = 0.2, BrightnessPercent = -9 };
            low.Clamp();
            Assert.Equal(1, low.MaxPlayers);
            Assert.Equal(25, low.SensitivityPercent);
            Assert.Equal(1, low.MicGain);
            Assert.Equal(-1, low.BrightnessPercent);
            // A fresh AppSettings does not carry Load's defaults: after Clamp its unset style and
            // captures folder read as empty strings, while a bad file loads the style phosphor.
            Assert.Equal(string.Empty, low.SpectrumStyle);
            Assert.Equal(string.Empty, low.CapturesDirectory);

            AppSettings high = new AppSettings { MaxPlayers = 9, SensitivityPercent = 100, MicGain = 20, BrightnessPercent = 150 };
            high.Clamp();
            Assert.Equal(6, high.MaxPlayers);
            Assert.Equal(95, high.SensitivityPercent);
            Assert.Equal(10, high.MicGain);
            Assert.Equal(100, high.BrightnessPercent);
        }

        [Fact]
        public void FileThatIsNotSettingsLoadsAsTheDefaults()
        {
            // The folder is created first so that writing the settings file does not fail for want
            // of a directory.
            Directory.CreateDirectory(LicenseService.LicenseDirectory);
            File.WriteAllText(AppSettings.SettingsPath, "not settings");

            AppSettings loaded = AppSettings.Load();
            Assert.True(loaded.SpectrumEnabled);
            Assert.Equal("phosphor", loaded.SpectrumStyle);
            Assert.Equal(5, loaded.MicGain);
            Assert.Equal(2, loaded.MaxPlayers);
            Assert.Equal(25, loaded.SensitivityPercent);
            Assert.Equal(-1, loaded.BrightnessPercent);
        }
    }
}
