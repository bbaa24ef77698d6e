/*
 * Checks shared support code: the MEF bootstrapper's catalog and run, saving and loading
 * ServiceData, the Version type, and reading the platform values that setup writes to the
 * registry. The bootstrapper test uses a counting subclass and a RunCounter export to see how
 * often the container is built and the runnable is run. Static and file state outlives each test,
 * so counters are reset and files deleted before use.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Xml.Serialization;
using Intel.SBA.Common;
using Intel.SBA.Common.Contracts;
using Intel.SBA.ConfigurationData;
using Intel.SBA.Utils;
using Microsoft.Win32;
using Xunit;
using Version = Intel.SBA.Utils.Version;

namespace Intel.SBA.Tests
{
    /// <summary>
    /// The contract name is the type's name, which the bootstrapper test expects
    /// Bootstrapper&lt;T&gt; to look up.
    /// </summary>
    [Export("RunCounter", typeof(RunCounter))]
    public class RunCounter : IRunable
    {
        /// <summary>
        /// Static so the count spans every instance the container creates; reset by the test before
        /// use.
        /// </summary>
        public static int Runs;

        public void Run()
        {
            Runs++;
        }
    }

    public class SupportTests
    {
        private class CountingBootstrapper : Bootstrapper<RunCounter>
        {
            public int Initializations;

            /// <summary>
            /// Counts each call, builds the container from DefaultCatalog and sets
            /// IsContainerInitialized, so a later Run can skip building it again.
            /// </summary>
            public override void InitializeContainer()
            {
                Initializations++;
                Container = new CompositionContainer(DefaultCatalog);
                IsContainerInitialized = true;
            }
        }

        [Fact]
        public void BootstrapperCatalogsThePresentFilesAndRunsTheExportNamedAfterT()
        {
            var bootstrapper = new CountingBootstrapper { CatalogFiles = new System.Collections.Generic.List<string> { "Intel.SBA.Tests.dll", "Absent.dll" } };
            // Absent.dll doesn't exist and is skipped, so only the test assembly becomes a
            // catalog.
            Assert.Single(((AggregateCatalog)bootstrapper.DefaultCatalog).Catalogs);

            RunCounter.Runs = 0;
            bootstrapper.Run();
            bootstrapper.Run();
            // Two runs build the container once but run the export each time.
            Assert.Equal(1, bootstrapper.Initializations);
            Assert.Equal(2, RunCounter.Runs);
        }

        [Fact]
        public void ServiceDataKeepsCultureAndOsVersionAndConvertsOnUpgrade()
        {
            string file = Service.DataFile;
            File.Delete(file);
            ServiceData data = ServiceData.Load();
            // With no data file, Load gives fresh data whose OS version is Version.None.
            Assert.True(data.EnrollmentData.OperatingSystemVersionData == Version.None);

            data.EnrollmentData.LastKnownCulture = "fr-FR";
            data.EnrollmentData.OperatingSystemVersionData = new Version("6.1");
            data.Save();
            ServiceData loaded = ServiceData.Load();
            Assert.Equal("fr-FR", loaded.EnrollmentData.LastKnownCulture);
            Assert.True(loaded.EnrollmentData.OperatingSystemVersionData == new Version("6.1"));

            File.Delete(file);
            // The conversion writes the data file again, although it was deleted just before.
            ServiceData.ConvertWhenUpgrade(loaded, new Version("1.0"));
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void VersionOrdersComparesAndRoundTripsThroughXml()
        {
            // None equals 0.0.
            Assert.True(Version.None == new Version("0.0"));
            Assert.True(Version.None != new Version("6.1"));
            // Parts compare as numbers: 10.0 is above 6.2, which a string comparison would not
            // give.
            Assert.True(new Version("6.1") < new Version("6.2") && new Version("10.0") > new Version("6.2"));

            var serializer = new XmlSerializer(typeof(Version));
            var text = new StringWriter();
            serializer.Serialize(text, new Version("6.3.9600"));
            // The XmlSerializer round trip keeps all three parts.
            Assert.True((Version)serializer.Deserialize(new StringReader(text.ToString())) == new Version("6.3.9600"));
        }

        [Fact]
        public void PlatformFeatureManagerReadsSetupsValues()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Intel\SBA"))
            {
                // With false, DeleteValue doesn't throw when the value is missing, so the test
                // starts with neither value.
                key.DeleteValue("Platform", false);
                key.DeleteValue("PlatformFeatures", false);
                // Without values the platform is Unknown and no feature is reported.
                Assert.Equal(Platform.Unknown, PlatformFeatureManager.Instance.MyPlatform);
                Assert.False(PlatformFeatureManager.Instance.HasFeature(PlatformFeature.HECI));

                key.SetValue("Platform", "Capella");
                key.SetValue("PlatformFeatures", "HECI");
                try
                {
                    // The same Instance now reports the new values, so the earlier reads did not
                    // fix them.
                    Assert.Equal(Platform.Capella, PlatformFeatureManager.Instance.MyPlatform);
                    Assert.True(PlatformFeatureManager.Instance.HasFeature(PlatformFeature.HECI));
                }
                finally
                {
                    // Cleared in finally so later tests see no platform values.
                    key.DeleteValue("Platform");
                    key.DeleteValue("PlatformFeatures");
                }
            }
        }
    }
}
