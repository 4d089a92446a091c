/*
 * Pairs a geographic area with one double-valued data sample; both properties stay settable after
 * construction.
 */
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Hydrology.Client;

public class AreaResult
{
    public AreaResult(IGeographicArea area, DataSample<double> value)
    {
        Area = area;
        Value = value;
    }

    public IGeographicArea Area { get; set; }

    public DataSample<double> Value { get; set; }
}
