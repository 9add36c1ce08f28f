// Stand-in for the maker's framework (NorveVia.UI.Framework), which no package registry serves.
using System.Diagnostics;

namespace NorveVia.UI.Framework.Log
{
    public static class ComponentTracer
    {
        /// <summary>
        /// The trace source of the named component.
        /// </summary>
        public static TraceSource Get(string name) => new TraceSource(name);
    }
}
