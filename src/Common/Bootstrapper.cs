using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using Intel.SBA.Common.Contracts;

namespace Intel.SBA.Common
{
    /// <summary>
    /// Builds the MEF container from the catalog files of the application folder and runs the
    /// export of T whose contract name is the name of T.
    /// </summary>
    public abstract class Bootstrapper<T> : IRunable where T : class, IRunable
    {
        public List<string> CatalogFiles { get; set; }

        public CompositionContainer Container { get; protected set; }

        public bool IsContainerInitialized { get; protected set; }

        /// <summary>
        /// An assembly catalog for each catalog file present in the application folder; absent
        /// files are left out.
        /// </summary>
        public ComposablePartCatalog DefaultCatalog
        {
            get
            {
                string folder = Path.GetDirectoryName(typeof(Bootstrapper<T>).Assembly.Location);
                var catalog = new AggregateCatalog();
                foreach (string file in CatalogFiles)
                {
                    string path = Path.Combine(folder, file);
                    if (File.Exists(path))
                    {
                        catalog.Catalogs.Add(new AssemblyCatalog(path));
                    }
                }
                return catalog;
            }
        }

        public abstract void InitializeContainer();

        public void Run()
        {
            if (!IsContainerInitialized)
            {
                InitializeContainer();
            }
            Container.GetExportedValue<T>(typeof(T).Name).Run();
        }
    }
}
