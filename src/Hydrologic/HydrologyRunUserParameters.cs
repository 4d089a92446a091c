using System.Runtime.Serialization;
using FendaVia.Influx.Execution.TasksManagement;

namespace FendaVia.Influx.Hydrology.Hydrologic;

/// <summary>
/// Hydrologic model specific user inputs
/// </summary>
[DataContract(Namespace = Consts.DataContractNamespace)]
public class HydrologyRunUserParameters : TaskUserParameters
{
    /// <summary>
    /// Initializes a new instance of the <see cref="HydrologyRunUserParameters"/> class.
    /// </summary>
    public HydrologyRunUserParameters()
    {
        // Both windows default to two minutes; MinimalHindcastMinutes defaults to zero.
        HindcastMinutes = 2;
        ForecastMinutes = 2;
    }
    
    /// <summary>
    /// Gets or sets the time of the forecast.
    /// </summary>
    /// <value>The time of forecast.</value>
    [DataMember]
    public DateTime TimeOfForecast { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether a cold start is performed.
    /// If checked, all hotstart files are ignored.
    /// </summary>
    /// <value><c>true</c> if [cold start]; otherwise, <c>false</c>.</value>
    [DataMember]
    public bool ColdStart { get; set; }

    /// <summary>
    /// Gets or sets the minimal number of hindcast minutes.
    /// If there are more non optional inputs, 
    /// this parameter will extend the total execution period to the earliest of all inputs.
    /// </summary>
    [DataMember] public int MinimalHindcastMinutes { get; set; }
    
    /// <summary>
    /// Minutes before TimeOfForecast where a run with these parameters starts, before the model's
    /// hindcast offset is subtracted.
    /// </summary>
    [DataMember] public int HindcastMinutes { get; set; }

    /// <summary>
    /// Stored with the parameters but not read by the hydrology task.
    /// </summary>
    [DataMember] public int ForecastMinutes { get; set; }
}
