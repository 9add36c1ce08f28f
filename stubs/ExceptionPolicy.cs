// Stand-in for the maker's framework (NorveVia.UI.Core), which no package registry serves.
using System;
using System.Diagnostics;

namespace NorveVia.UI.Core
{
    public static class ExceptionPolicy
    {
        /// <summary>
        /// Reports an exception that a service handled and did not rethrow.
        /// </summary>
        public static void ProcessExceptionInService(Exception exception, object context) =>
            Trace.TraceError("{0} (context: {1})", exception, context);
    }
}
