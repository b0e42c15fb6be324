using System;
using System.IO;
using System.Xml.Serialization;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    /// <summary>
    /// The field window's settings, kept as XML beside the licence state and the logs.
    /// </summary>
    public class AppSettings
    {
        public bool SpectrumEnabled { get; set; }
        public string SpectrumStyle { get; set; }
        public double MicGain { get; set; }
        public bool DrakeVoxEnabled { get; set; }
        public bool DrakeVoxOnDetect { get; set; }
        public bool DrakeVoxTtsEnabled { get; set; }
        public bool MirrorEnabled { get; set; }
        public int MaxPlayers { get; set; }
        public int SensitivityPercent { get; set; }

        /// <summary>
        /// -1 leaves the display's brightness as it is.
        /// </summary>
        public int BrightnessPercent { get; set; }

        /// <summary>
        /// Empty means automatic: removable media or the local Captures folder.
        /// </summary>
        public string CapturesDirectory { get; set; }

        public static string SettingsPath => Path.Combine(LicenseService.LicenseDirectory, "settings.xml");

        /// <summary>
        /// The values of KinectWindow's field initialisers and of SpectrumService at start.
        /// </summary>
        public static AppSettings CreateDefaults()
        {
            return new AppSettings
            {
                SpectrumEnabled = true,
                SpectrumStyle = "phosphor",
                MicGain = 5,
                DrakeVoxEnabled = true,
                DrakeVoxOnDetect = true,
                DrakeVoxTtsEnabled = true,
                MirrorEnabled = false,
                MaxPlayers = 2,
                SensitivityPercent = 25,
                BrightnessPercent = -1,
                CapturesDirectory = string.Empty
            };
        }

        /// <summary>
        /// A missing or unreadable file gives the defaults, so a first start never fails here.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    using (FileStream fs = File.OpenRead(SettingsPath))
                    {
                        AppSettings s = (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(fs);
                        if (s != null)
                        {
                            return s;
                        }
                    }
                }
            }
            catch
            {
                // fall through
            }
            return CreateDefaults();
        }

        /// <summary>
        /// Throws on failure; SaveSettingsNow logs the message.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(LicenseService.LicenseDirectory);
            using (FileStream fs = File.Create(SettingsPath))
            {
                new XmlSerializer(typeof(AppSettings)).Serialize(fs, this);
            }
        }

        /// <summary>
        /// Keeps values inside the ranges the Settings buttons enforce.
        /// </summary>
        public void Clamp()
        {
            MaxPlayers = Math.Max(1, Math.Min(6, MaxPlayers));
            SensitivityPercent = Math.Max(25, Math.Min(95, SensitivityPercent));
            MicGain = Math.Max(1, Math.Min(10, MicGain));
            BrightnessPercent = Math.Max(-1, Math.Min(100, BrightnessPercent));
            SpectrumStyle = SpectrumStyle ?? string.Empty;
            CapturesDirectory = CapturesDirectory ?? string.Empty;
        }
    }
}
