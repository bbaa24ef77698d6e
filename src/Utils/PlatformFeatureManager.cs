using System;
using Microsoft.Win32;

namespace Intel.SBA.Utils
{
    public enum Platform
    {
        Unknown,
        Capella
    }

    [Flags]
    public enum PlatformFeature
    {
        HECI = 1
    }

    /// <summary>
    /// The platform and its features, as setup records them under HKLM\SOFTWARE\Intel\SBA
    /// (values Platform and PlatformFeatures, by name); absent: Unknown and none.
    /// </summary>
    public sealed class PlatformFeatureManager
    {
        public static readonly PlatformFeatureManager Instance = new PlatformFeatureManager();

        private PlatformFeatureManager()
        {
        }

        public Platform MyPlatform
        {
            get { return Read("Platform", Platform.Unknown); }
        }

        public bool HasFeature(PlatformFeature feature)
        {
            return (Read("PlatformFeatures", default(PlatformFeature)) & feature) == feature;
        }

        public override string ToString()
        {
            return String.Format("Platform: {0}, features: {1}", MyPlatform, Read("PlatformFeatures", default(PlatformFeature)));
        }

        private static TEnum Read<TEnum>(string name, TEnum absent) where TEnum : struct
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Intel\SBA"))
            {
                TEnum value;
                return key != null && Enum.TryParse(Convert.ToString(key.GetValue(name)), out value) ? value : absent;
            }
        }
    }
}
