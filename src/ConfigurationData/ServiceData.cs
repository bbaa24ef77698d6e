using System.ComponentModel.Composition;
using System.IO;
using System.Xml.Serialization;
using Intel.SBA.Common.Configuration;
using Version = Intel.SBA.Utils.Version;

namespace Intel.SBA.ConfigurationData
{
    /// <summary>
    /// The service's saved data, kept in ServiceData.xml in the application data folder. The
    /// bootstrapper loads it and adds it to the container.
    /// </summary>
    [PartNotDiscoverable]
    [Export(typeof(IServiceData))]
    public class ServiceData : IServiceData
    {
        private static readonly string FilePath = Path.Combine(GlobalApplicationInfo.ApplicationDataPath, "ServiceData.xml");
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ServiceData));

        public ServiceData()
        {
            EnrollmentData = new EnrollmentData();
        }

        [Export]
        public EnrollmentData EnrollmentData { get; set; }

        /// <summary>
        /// Fresh data when no file has been saved yet.
        /// </summary>
        public static ServiceData Load()
        {
            if (!File.Exists(FilePath))
            {
                return new ServiceData();
            }
            using (FileStream stream = File.OpenRead(FilePath))
            {
                return (ServiceData)Serializer.Deserialize(stream);
            }
        }

        public void Save()
        {
            using (FileStream stream = File.Create(FilePath))
            {
                Serializer.Serialize(stream, this);
            }
        }

        /// <summary>
        /// Saves data loaded from an older product version in the current format.
        /// </summary>
        public static void ConvertWhenUpgrade(ServiceData serviceData, Version from)
        {
            serviceData.Save();
        }
    }
}
