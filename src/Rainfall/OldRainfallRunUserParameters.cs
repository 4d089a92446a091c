/*
 * Serializable task parameters for a rainfall run: the forecast time, and how many minutes before
 * it to cover as hindcast.
 */
using System;
using System.Runtime.Serialization;
using FendaVia.Influx.Execution.TasksManagement;

namespace FendaVia.Influx.Hydrology.Rainfall;

[DataContract(Namespace = "http://schemas.example/influx/hydrology/1.0.0")]
public class OldRainfallRunUserParameters : TaskUserParameters
{
    public OldRainfallRunUserParameters()
    {
    }

    [DataMember]
    public DateTime TimeOfForecast { get; set; }
    [DataMember]
    public int HindcastMinutes { get; set; }
}
