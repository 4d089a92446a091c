/*
 * Holds the data contract namespace string shared by this assembly's serialized types, and builds
 * a trace source from this class's namespace.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s;

namespace FendaVia.Influx.Hydrology
{
    [ExcludeFromCodeCoverage]
    internal static class Consts
    {
        public const string DataContractNamespace = "http://schemas.fendavia.com/influx/hydrology/1.0.0";

        public static TraceSource CreateTraceSource()
        {
            return typeof(Consts).Namespace.Create();
        }
    }
}
