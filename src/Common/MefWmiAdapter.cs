using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;

namespace Intel.SBA.Common
{
    /// <summary>
    /// Keeps the service's container, so WMI-side objects that MEF does not create get their
    /// imports from it.
    /// </summary>
    public static class MefWmiAdapter
    {
        private static CompositionContainer _container;

        public static void Initialize(CompositionContainer container)
        {
            _container = container;
        }

        public static void SatisfyImportsOnce(object part)
        {
            _container.SatisfyImportsOnce(part);
        }
    }
}
