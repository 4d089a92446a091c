/*
 * Runs an OldRainfallModel with file storage. The run directory is Rainfall, then the file-safe
 * model name, then the Id in eight-digit format, so 42 becomes 00000042.
 */
using FendaVia.Influx.Execution;
using System.IO;

namespace FendaVia.Influx.Hydrology.Rainfall;

internal class OldRainfallModelExecution : ModelExecution<OldRainfallModel>
{
    public override bool UseFileStorage
    {
        get { return true; }
    }

    public override string RunDirectory
    {
        get
        {
            return Path.Combine(InfluxEnvironment.DataDirectory, "Rainfall", PathHelper.GetValidStringForFileName(Model.Name), $"{Id:00000000}");
        }
    }
}
