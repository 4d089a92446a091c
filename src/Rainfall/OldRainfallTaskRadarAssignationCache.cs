/*
 * Maps radar grid cells to catchments and turns radar fields into one rain series per catchment.
 * The constructor rasterizes each model output's sub-catchment into a bitmap. Initialize must then
 * run with the grid to compute each catchment's cells and weights, because until it does,
 * GetRawRain yields zeros and ExportAssignation writes only the header. GetRawRain collapses each
 * radar frame into a single scaled, weighted sum per catchment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Error;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Spatial;
using FendaVia.Influx.TimeSeries;
using System.Globalization;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.Hydrology.Rainfall
{
    internal class OldRainfallTaskRadarAssignationCache
    {
        private const string ExportFileName = "RadarAssignations.csv";

        /// <summary>
        /// Holds one item per output; GetRawRain throws KeyNotFoundException for an output that is
        /// not here.
        /// </summary>
        private readonly Dictionary<OldRainfallModelOutput, CatchmentItem> cache = new();

        public OldRainfallTaskRadarAssignationCache(
            OldRainfallModel model,
            IExecutionEntityStore entityStore)
        {
            foreach (var output in model.GetOutputs(entityStore.Entities))
            {
                var item = new CatchmentItem(output);
                this.cache.Add(output, item);
            }
        }

        /// <summary>
        /// Recomputes every catchment on each call without checking whether the grid changed,
        /// checking for cancellation before each catchment.
        /// </summary>
        public void Initialize(IInfluxTaskExecutionContext context, TaskProgress task, SpatialGridInflux grid)
        {
            var count = this.cache.Values.Count;
            var i = 0;
            foreach (var item in this.cache.Values)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                task.ReportProgress(i++, count,
                    StringHelper.FormatCurrentCulture(HydrologyResources.ComputingRadarDependencies, item.Output.Name));
                item.ComputeRadarPixelAssignation(grid);
            }
        }

        public void ExportAssignation(string directory)
        {
            using var streamWriter = new StreamWriter(Path.Combine(directory, ExportFileName), false);
            streamWriter.WriteLine("Catchment name{0}Catchment center - Latitude{0}Catchment center - Longitude{0}Radar Row{0}Radar Column{0}Radar cell Ratio", CultureInfo.CurrentCulture.TextInfo.ListSeparator);

            foreach (var item in this.cache.Values)
            {
                foreach (var radarPixelAssignation in item.PixelAssignation)
                {
                    streamWriter.WriteLine("{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}",
                        CultureInfo.CurrentCulture.TextInfo.ListSeparator,
                        item.Output.Name,
                        item.Bitmap.Centroid.Latitude,
                        item.Bitmap.Centroid.Longitude,
                        radarPixelAssignation.Row,
                        radarPixelAssignation.Column,
                        radarPixelAssignation.Ratio);
                }
            }
        }

        /// <summary>
        /// Returns one sample per radar frame, in the input order, whose value is the sum of cell
        /// value × ratio × scale, rounded to 3 decimals. Null cells add nothing and the result is
        /// not renormalized; for example, two cells with ratio 0.5 and values 2 and null at scale 1
        /// give 1.
        /// </summary>
        public DataSample<double>[] GetRawRain(
            OldRainfallModelOutput output,
            DataSample<SpatialField>[] radarData, double scale)
        {
            var catchmentSpatialData = new List<DataSample<double>>();
            var catchment = this.cache[output];
            foreach (var radar in radarData)
            {
                var val = 0d;
                foreach (var radarPixelAssignation in catchment.PixelAssignation)
                {
                    // The cast throws if a frame is not a SpatialField<double?>; the indexer takes
                    // the column first and the row second.
                    var rainValue = ((SpatialField<double?>)radar.Value)[radarPixelAssignation.Column, radarPixelAssignation.Row];
                    if (rainValue != null)
                    {
                        val += rainValue.Value * radarPixelAssignation.Ratio * scale;
                    }
                }

                // A catchment with no assigned cells gets 0 for every frame.
                catchmentSpatialData.Add(InfluxDataSampleHelper.CreateRaw(radar.Time, Math.Round(val, 3)));
            }

            return catchmentSpatialData.ToArray();
        }

        private class CatchmentItem
        {
            private readonly OldRainfallModelOutput output;
            private List<PixelAssignation> radarPixelAssignation = new();

            public CatchmentItem(OldRainfallModelOutput output)
            {
                this.output = output;
                this.Bitmap = BitmapHelper.DrawImageFromPoints(this.Output.SubCatchment.Points);
            }

            public OldRainfallModelOutput Output => this.output;

            public List<PixelAssignation> PixelAssignation => this.radarPixelAssignation;

            /// <summary>
            /// Kept after construction because the pixel assignation and the export both read it.
            /// </summary>
            public ProjectedBitmap Bitmap { get; set; }

            public void ComputeRadarPixelAssignation(SpatialGridInflux grid)
            {
                this.radarPixelAssignation = AssignationHelper.SetRadarAssignation(this.Bitmap, grid);
            }
        }
    }
}
