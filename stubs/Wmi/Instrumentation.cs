// Stand-in for WMI's System.Management.Instrumentation (Mono's throws NotImplemented): the members
// the service calls, keeping what is published and registered in memory instead of in WMI.
using System.Collections.Generic;
using System.Reflection;

namespace System.Management.Instrumentation
{
    public enum InstrumentationType
    {
        Instance
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class InstrumentationClassAttribute : Attribute
    {
        /// <summary>
        /// Ignores the type here, while System.Management keeps it in the attribute's
        /// InstrumentationType property.
        /// </summary>
        public InstrumentationClassAttribute(InstrumentationType instrumentationType)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class InstrumentedAttribute : Attribute
    {
        public InstrumentedAttribute(string namespaceName)
        {
        }
    }

    public static class Instrumentation
    {
        private static readonly List<object> Published = new List<object>();
        private static readonly List<Assembly> Registered = new List<Assembly>();

        /// <summary>
        /// Only lists the object in memory here; System.Management makes the instance available
        /// through WMI.
        /// </summary>
        public static void Publish(object instanceData)
        {
            if (!instanceData.GetType().IsDefined(typeof(InstrumentationClassAttribute), true))
            {
                throw new ArgumentException(instanceData.GetType() + " is not an instrumentation class.");
            }
            lock (Published)
            {
                Published.Add(instanceData);
            }
        }

        public static void Revoke(object instanceData)
        {
            lock (Published)
            {
                Published.Remove(instanceData);
            }
        }

        public static void RegisterAssembly(Assembly assemblyToRegister)
        {
            lock (Registered)
            {
                if (!Registered.Contains(assemblyToRegister))
                {
                    Registered.Add(assemblyToRegister);
                }
            }
        }
    }
}
