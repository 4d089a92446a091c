/*
 * Wraps a map geometry with a description and a color for data-contract serialization, storing the
 * color as a lowercase hex string.
 */
using System.Drawing;
using System.Globalization;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Influx.Client;

namespace FendaVia.Influx.Hydrology.Client;

/// <summary>
/// Geometry with style
/// </summary>
[DataContract(Namespace = Consts.DataContractNamespace)]
public class StyledMapGeometry
{
    public StyledMapGeometry(MapGeometry geometry, Color color, string description)
    {
        Geometry = geometry;
        Description = description;
        // Alpha is dropped: a color with R=255, G=10, B=0 becomes "#ff0a00", with each channel
        // padded to two digits.
        Color = StringHelper.FormatInvariantCulture("#{0}{1}{2}", color.R.ToString("x2", CultureInfo.InvariantCulture), color.G.ToString("x2", CultureInfo.InvariantCulture), color.B.ToString("x2", CultureInfo.InvariantCulture));
    }

    [DataMember]
    public MapGeometry Geometry { get; set; }

    [DataMember]
    public string Description { get; set; }

    [DataMember]
    public string Color { get; set; }
}
