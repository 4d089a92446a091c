using System.Runtime.Serialization;
using FendaVia.Em2s;

namespace FendaVia.Influx.Hydrology;

/// <summary>
/// Forecast source
/// </summary>
[LocalizableDisplayName(typeof (HydrologyResources), "ForecastSource")]
[DataContract(Namespace = Consts.DataContractNamespace)]
public enum ForecastSource
{
    /// <summary>
    /// Meteorological radar
    /// </summary>
    [EnumMember]
    [LocalizableEnumMemberDisplayName(typeof (HydrologyResources), "Radar")]
    Radar = 0,
    /// <summary>
    /// Meteorological model 
    /// </summary>
    [EnumMember]
    [LocalizableEnumMemberDisplayName(typeof (HydrologyResources), "MeteoModel")]
    MeteoModel = 1,
}
