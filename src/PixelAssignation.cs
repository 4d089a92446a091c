/*
 * Serializable record of one grid cell, given by Row and Column, and the Ratio of radar pixels it
 * covers. Each value is a data member persisted with the configuration.
 */
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Influx.Hydrology;

[DataContract(Namespace = "http://schemas.example/influx/hydrology/1.0.0")]
[LocalizableDisplayName(typeof(HydrologyResources), "PixelAssignation")]
public class PixelAssignation
{
    public PixelAssignation(int row, int column, double ratio)
    {
        this.Row = row;
        this.Column = column;
        this.Ratio = ratio;
    }

    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(HydrologyResources), "Row")]
    public int Row { get; set; }

    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(HydrologyResources), "Column")]
    public int Column { get; set; }

    /// <summary>
    /// When built by AssignationHelper.SetRadarAssignation, this value lies between 0 and 1.
    /// </summary>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(HydrologyResources), "Ratio")]
    public double Ratio { get; set; }
}
