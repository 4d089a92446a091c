/*
 * Assigns rain gauges to catchments by distance and blends their rain series into one series per
 * catchment. The constructor builds one CatchmentItem per model output, and each item stores the
 * centroid of its sub-catchment. UpdateAssignations recomputes every item's gauge list only when
 * the set of gauges differs from the last set it stored, and then remembers the new set.
 * GetRawRain weights each assigned gauge's samples by its ratio and normalizes them per timestamp,
 * and ExportAssignation writes the current assignations to a CSV file. Items start with empty
 * assignations, so GetRawRain returns nothing until UpdateAssignations has computed them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Data.Abstractions;
using FendaVia.Influx.Data.MeteorologicalData;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.Hydrology.Rainfall
{
    internal class OldRainfallTaskPluviometerAssignationCache
    {
        private const string ExportFileName = "PluviometerAssignations.csv";

        private readonly OldRainfallModel model;
        /// <summary>
        /// Holds one item per output the model returned; GetRawRain indexes it directly, so an
        /// output missing here throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<OldRainfallModelOutput, CatchmentItem> cache = new();
        /// <summary>
        /// Stores the gauge set used for the last assignation and starts empty, so the first call
        /// with at least one gauge always triggers a computation.
        /// </summary>
        private List<RainGauge> pluviometersCache = new();

        public OldRainfallTaskPluviometerAssignationCache(
            OldRainfallModel model,
            IInfluxTaskExecutionContext context)
        {
            this.model = model;
            foreach (var output in model.GetOutputs(context.EntityStore.Entities))
            {
                var item = new CatchmentItem(output);
                // Dictionary.Add throws if GetOutputs yields the same output twice.
                this.cache.Add(output, item);
            }
        }

        public void UpdateAssignations(IInfluxTaskExecutionContext context, RainGauge[] pluviometers)
        {
            // Containment is checked in both directions, which compares the two sets while
            // ignoring order and duplicates, so a reordered array of the same gauges keeps the old
            // assignations.
            var invalidate = false;
            foreach (var pluviometer in pluviometers)
            {
                if (!this.pluviometersCache.Contains(pluviometer))
                {
                    invalidate = true;
                }
            }

            foreach (var pluviometer in this.pluviometersCache)
            {
                if (!pluviometers.Contains(pluviometer))
                {
                    invalidate = true;
                }
            }

            if (invalidate)
            {
                // Converts the limit from kilometres to metres, so 5 km becomes 5000 m.
                var maximumDistanceMeters = this.model.PluviometerDistanceLimitKms * 1000;
                var count = this.cache.Values.Count;
                var i = 0;
                foreach (var item in this.cache.Values)
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    // Progress runs from 0 up to but not including 10; with 4 items it reports 0,
                    // 2.5, 5 and 7.5, and with no items the loop never divides.
                    context.Progress.ReportProgress(i++ * 10 / (double)count,
                        StringHelper.FormatCurrentCulture(HydrologyResources.ComputingPluviometerDependencies, item.Output.Name));
                    item.ComputeAssignation(pluviometers, maximumDistanceMeters);
                }

                // Stored only after every item is recomputed, so a cancellation thrown midway
                // leaves the old set and the next call recomputes.
                this.pluviometersCache = pluviometers.ToList();
            }
        }

        /// <summary>
        /// Returns, per timestamp, the ratio-weighted mean of the gauges that have a sample there,
        /// rounded to 3 decimals; for example, gauge A (ratio 1, value 4) and gauge B (ratio 0.5,
        /// value 10) give (4 + 5) / 1.5 = 6. Single throws if pluviometerData lacks an assigned
        /// gauge or holds it twice, and a catchment with no assignation yields an empty array.
        /// </summary>
        public DataSample<double>[] GetRawRain(OldRainfallModelOutput output, List<OldRainfallTaskPluviometerData> pluviometerData)
        {
            var spatialRain = new Dictionary<DateTime, DataSample<double>>();
            var ratio = new Dictionary<DateTime, double>();

            foreach (var assignation in this.cache[output].PluviometerAssignation)
            {
                var pluviometerDatum = pluviometerData.Single(p => p.Pluviometer == assignation.Pluviometer);
                foreach (var rainValue in pluviometerDatum.Data)
                {
                    if (spatialRain.ContainsKey(rainValue.Time))
                    {
                        var val = spatialRain[rainValue.Time].Value + rainValue.Value * assignation.Ratio;
                        var ds = spatialRain[rainValue.Time].DuplicateWithValue(val);
                        spatialRain[rainValue.Time] = ds;
                        ratio[rainValue.Time] += assignation.Ratio;
                    }
                    else
                    {
                        var ds = InfluxDataSampleHelper.CreateRaw(rainValue.Time, rainValue.Value * assignation.Ratio);
                        spatialRain.Add(ds.Time, ds);
                        ratio.Add(rainValue.Time, assignation.Ratio);
                    }
                }
            }

            // Iterates over a snapshot so that entries can be replaced inside the loop; every
            // ratio sum is positive because each ratio is greater than zero.
            foreach (var value in spatialRain.ToList())
            {
                spatialRain[value.Key] = value.Value.DuplicateWithValue(Math.Round(value.Value.Value / ratio[value.Key], 3));
            }

            return spatialRain.Values.ToArray();
        }

        public void ExportAssignation(string directory)
        {
            // Overwrites any existing file of that name in the directory.
            using var streamWriter = new StreamWriter(Path.Combine(directory, ExportFileName), false);
            // Columns are separated by the current culture's list separator, and the numbers below
            // are formatted with the current culture as well.
            streamWriter.WriteLine("Catchment name{0}Catchment center - Latitude{0}Catchment center - Longitude{0}Pluviometer name{0}Pluviometer Latitude{0}Pluviometer Longitude{0}Distance from catchment{0}Assignation ratio", CultureInfo.CurrentCulture.TextInfo.ListSeparator);

            foreach (var item in this.cache.Values)
            {
                foreach (var pluviometerAssignation in item.PluviometerAssignation)
                {
                    streamWriter.WriteLine("{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}{0}{7}{0}{8}",
                        CultureInfo.CurrentCulture.TextInfo.ListSeparator,
                        item.Output.Name,
                        item.Centroid.Latitude,
                        item.Centroid.Longitude,
                        pluviometerAssignation.Pluviometer.Name,
                        pluviometerAssignation.Pluviometer.Location.Latitude,
                        pluviometerAssignation.Pluviometer.Location.Longitude,
                        pluviometerAssignation.DistanceFromCenter,
                        pluviometerAssignation.Ratio);
                }
            }
        }

        /// <summary>
        /// Pairs one output with its centroid, which is fixed at construction, and with the
        /// assignation list that the latest ComputeAssignation produced.
        /// </summary>
        private class CatchmentItem
        {
            private readonly OldRainfallModelOutput output;
            private List<PluviometerAssignation> pluviometerAssignation = new();

            public CatchmentItem(OldRainfallModelOutput output)
            {
                this.output = output;
                // The centroid is read from a bitmap rasterized from the sub-catchment points, and
                // the bitmap itself is not kept.
                var bitmap = BitmapHelper.DrawImageFromPoints(this.output.SubCatchment.Points);
                this.Centroid = bitmap.Centroid;
            }

            public Location Centroid { get; private set; }

            public OldRainfallModelOutput Output => this.output;

            public List<PluviometerAssignation> PluviometerAssignation => this.pluviometerAssignation;

            /// <summary>
            /// Keeps the gauges within the maximum distance of the centroid and gives each one the
            /// ratio of the nearest distance to its own distance, so the nearest gauge gets 1; for
            /// example, distances of 2000 m and 5000 m give ratios 1 and 0.4. Distances below 1 m
            /// are raised to 1 m so that the ratio never divides by zero.
            /// </summary>
            public void ComputeAssignation(RainGauge[] pluviometers, double maximumDistanceMeters)
            {
                // compute distance
                var distances = pluviometers
                    .Select(p => new
                    {
                        Pluviometer = p,
                        Distance = DistanceHelper.ComputeDistance(p.Location, this.Centroid)
                    })
                    .Where(a => a.Distance <= maximumDistanceMeters)
                    .Select(a => new
                    {
                        a.Pluviometer,
                        // if distance is < 1 m, we set the value to 1m
                        Distance = a.Distance < 1 ? 1 : a.Distance
                    })
                    .ToList();

                // compute assignation
                this.pluviometerAssignation = new();
                // Min throws on an empty sequence; when no gauge is in range, the list stays
                // empty.
                if (distances.Count > 0)
                {
                    var minDistance = distances.Min(a => a.Distance);

                    this.pluviometerAssignation = distances
                        .Select(a => new PluviometerAssignation(a.Pluviometer, minDistance / a.Distance, a.Distance))
                        .ToList();
                }
            }
        }

        /// <summary>
        /// Records one gauge, its weight and its distance from the catchment centroid in metres,
        /// after the 1 m floor.
        /// </summary>
        private class PluviometerAssignation
        {
            public PluviometerAssignation(RainGauge pluviometer, double ratio, double distanceFromCenter)
            {
                this.Pluviometer = pluviometer;
                this.Ratio = ratio;
                this.DistanceFromCenter = distanceFromCenter;
            }

            public RainGauge Pluviometer { get; private set; }

            public double Ratio { get; private set; }

            public double DistanceFromCenter { get; private set; }
        }
        /// <summary>
        /// Computes the haversine great-circle distance on a sphere with a radius of 6378137 m, the
        /// WGS84 equatorial radius; one degree of latitude comes out at about 111319 m.
        /// </summary>
        public class DistanceHelper
        {
            private const double EarthRadius = 6378137; // metres

            /// <summary>
            /// Computes distance between 2 points.
            /// </summary>
            /// <param name="firstPoint"></param>
            /// <param name="secondPoint"></param>
            /// <returns></returns>
            public static double ComputeDistance(Location firstPoint, Location secondPoint)
            {
                var sinHalfDeltaLatitude = Math.Sin(DegToRad(secondPoint.Latitude - firstPoint.Latitude) / 2);
                var sinHalfDeltaLongitude = Math.Sin(DegToRad(secondPoint.Longitude - firstPoint.Longitude) / 2);
                var lat1Rad = DegToRad(firstPoint.Latitude);
                var lat2Rad = DegToRad(secondPoint.Latitude);

                // The value a is the haversine of the central angle, and c converts it into that
                // angle in radians.
                var a = sinHalfDeltaLatitude * sinHalfDeltaLatitude + sinHalfDeltaLongitude * sinHalfDeltaLongitude * Math.Cos(lat1Rad) * Math.Cos(lat2Rad);
                var c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

                return EarthRadius * c;
            }

            /// <summary>
            /// Convert degree to radian
            /// </summary>
            public static double DegToRad(double value)
            {
                // For example, 180 degrees gives π.
                return value * Math.PI / 180;
            }
        }
    }

    /// <summary>
    /// Pairs a gauge with its samples; GetRawRain matches entries by Pluviometer and reads Data but
    /// never reads IsValid.
    /// </summary>
    internal class OldRainfallTaskPluviometerData
    {
        public OldRainfallTaskPluviometerData(RainGauge pluviometer, DataSample<double>[] data, bool isValid)
        {
            this.Pluviometer = pluviometer;
            this.Data = data;
            this.IsValid = isValid;
        }

        public RainGauge Pluviometer { get; private set; }

        public DataSample<double>[] Data { get; private set; }

        public bool IsValid { get; private set; }
    }
}
