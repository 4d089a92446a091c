/*
 * Rainfall model runs keep their files under the data directory, in one folder per file-safe model
 * name.
 */
using System.IO;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.Hydrology
{
    public class RainfallModelExecution : ModelExecution<RainfallModel>
    {
        public override bool UseFileStorage => true;

        /// <summary>
        /// Id 42 gives the folder 00000042.
        /// </summary>
        public override string RunDirectory =>
            Path.Combine(
                InfluxEnvironment.DataDirectory,
                @"influx Rainfall",
                PathHelper.GetValidStringForFileName(Model.Name),
                string.Format("{0:00000000}", Id));
    }
}
