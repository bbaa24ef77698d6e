using Intel.SBA.Utils;

namespace Intel.SBA.ConfigurationData
{
    public class EnrollmentData
    {
        public EnrollmentData()
        {
            OperatingSystemVersionData = Version.None;
        }

        public string LastKnownCulture { get; set; }

        /// <summary>
        /// The OS version at the last start; Version.None until one is recorded.
        /// </summary>
        public Version OperatingSystemVersionData { get; set; }
    }
}
