/*
 * Lists the rain sources that can feed the hindcast period, pluviometers or radar, as a
 * data-contract enum whose type and members carry localized display names from the hydrology
 * resources.
 */
using System.Runtime.Serialization;
using FendaVia.Em2s;

namespace FendaVia.Influx.Hydrology;

[LocalizableDisplayName(typeof (HydrologyResources), "HindcastSource")]
[DataContract(Namespace = Consts.DataContractNamespace)]
public enum HindcastSource
{
    /// <summary>
    /// Regular meteorological pluviometers
    /// </summary>
    [EnumMember]
    [LocalizableEnumMemberDisplayName(typeof (HydrologyResources), "Pluviometers")]
    Pluviometer = 0,
    /// <summary>
    /// Radar
    /// </summary>
    [EnumMember]
    [LocalizableEnumMemberDisplayName(typeof (HydrologyResources), "Radar")]
    Radar = 1,
}
