// Stand-in for the maker's framework (NorveVia.UI.Framework), which no package registry serves.
using System.Collections.Generic;
using NorveVia.UI.Framework.IoC.Modularity.Descriptors;

namespace NorveVia.UI.Framework.IoC.Modularity.Descriptors
{
    public abstract class BaseRegistrationDescriptor
    {
    }
}

namespace NorveVia.UI.Framework.IoC.Modularity
{
    /// <summary>
    /// An assembly's entry for the module loader: its name and the registrations it adds.
    /// </summary>
    public abstract class Module
    {
        public abstract string AssemblyName { get; }

        protected abstract void FillRegistrations(IList<BaseRegistrationDescriptor> registrations);

        public IList<BaseRegistrationDescriptor> GetRegistrations()
        {
            var registrations = new List<BaseRegistrationDescriptor>();
            FillRegistrations(registrations);
            return registrations;
        }
    }
}
