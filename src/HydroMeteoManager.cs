/*
 * Compares rainfall forecasts with observations over a query's time window and returns one named
 * result group per lead time. Both public computations first load the target samples keyed by
 * forecast start time, or by resampled observation time when UseForecastForTarget is off. They
 * then derive the distinct lead times and read the source series up to EndTime plus the longest
 * lead, so late forecasts still find their observations. ComputeRankBySubCatchment pairs the
 * values and passes them to Rank, adding scatter points above the threshold. ComputeCatchmentBias
 * sorts percentage errors into bands.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Rainfall.Entities;
using FendaVia.Influx.TimeSeries;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FendaVia.Influx.Hydrology
{
    public class HydroMeteoManager : IHydroMeteoManager
    {
        #region Methods

        /// <summary>
        /// Pairs each forecast with the observation at the same valid time, separately for each
        /// lead time. It returns the four Rank values plus, as points, the pairs above the
        /// threshold. An empty array comes back when there is no target data or no observations. A
        /// lead time with no valid pair produces no group.
        /// </summary>
        public HydroMeteoClientValues[] ComputeRankBySubCatchment(HydroMeteoQuery query)
        {
            ValidationHelper.IsNotNull(query);
            var targetSample = GetTargetData(query);

            // Si pas de série de précipitation mesurée seules les données prévus sont remontées ce qui pose problème pour le calcul des rangs
            if (targetSample.Count == 0)
            {
                return new HydroMeteoClientValues[0];
            }

            //Calcul de l'écart entre les horaires de prévsions et d'observed
            var offsets = new List<TimeSpan>();
            foreach (var key in targetSample.Keys)
            {
                foreach (var serie in targetSample[key])
                     offsets.Add(serie.Time - key);
            }
            // Offsets are lead times, from the sample key (forecast start time) to each sample's time,
            // deduplicated; each distinct offset yields one result group.
            offsets = offsets.Distinct().ToList();
            // The longest lead widens the observation read window; for example, EndTime 12:00 with
            // a 6 h longest lead reads observations up to 18:00.
            var maxOffset = offsets.Max();

            // As for the bias, observations are read up to the end time plus the longest lead time.
            var observedSample = GetSourceData(query, maxOffset);
            var threshold = query.Threshold;

            if (observedSample.Keys.Count > 0 && targetSample.Keys.Count > 0)
            {
                var result = new List<HydroMeteoClientValues>();

                foreach (var offset in offsets)
                {
                    var forecasts = new List<double>();
                    var observeds = new List<double>();
                    var points = new List<Point>();

                    foreach (var time in targetSample.Keys)
                    {
                        // A forecast issued at 06:00 with offset 03:00:00 is compared with the
                        // observation keyed 09:00; issue times without an observation at that
                        // valid time are skipped for this offset.
                        if (observedSample.ContainsKey(time.Add(offset)))
                        {
                            var observed = observedSample[time.Add(offset)];
                            // The match is on valid time (issue time plus lead time).
                            var forecast = targetSample[time].FirstOrDefault(e => e.Time == time.Add(offset) && e.IsValidAndNotMissing());
                            // A pair is kept only when both sides are valid and not missing, so
                            // observeds and forecasts stay the same length and index-aligned for
                            // Rank.
                            if (forecast != null && forecast.IsValidAndNotMissing() && observed != null && observed.IsValidAndNotMissing())
                            {
                                // Rank receives the observed values as references and the forecast
                                // values as targets, so swapping either side changes which counts
                                // land in A to D.
                                observeds.Add(observed.Value);
                                forecasts.Add(forecast.Value);
                                // A pair becomes a point when either value exceeds the threshold.
                                // With threshold 2, observed 1 and forecast 3 is plotted, while 1
                                // and 2 is not. Pairs at or below the threshold on both sides
                                // still count in Rank.
                                if (observed.Value > query.Threshold ||
                                    forecast.Value > query.Threshold)
                                {
                                    var point = new Point(observed.Value, forecast.Value, time);
                                    // OffsetHours is set only when several lead times exist, so
                                    // single-offset results leave it at the Point default.
                                    if (offsets.Count > 1)
                                        point.OffsetHours = offset.TotalHours;
                                    points.Add(point);
                                }
                            }
                        }
                    }
                    // Both lists grow together, so this holds whenever at least one pair matched;
                    // a lead time with no match adds no group.
                    if (forecasts.Count > 0 || observeds.Count > 0)
                    {
                        var rank = new Rank(observeds, forecasts, threshold);
                        // The group name is the lead time in invariant constant format; 3 hours
                        // gives "03:00:00" and 26 hours gives "1.02:00:00".
                        var res = new HydroMeteoClientValues(offset.ToString("c", CultureInfo.InvariantCulture));
                        res.DoubleValues.Add(new ClientValue<double>(HydrologyResources.ObservedGreaterAndForecastGreater, rank.A));
                        res.DoubleValues.Add(new ClientValue<double>(HydrologyResources.ObservedLesserAndForecastGreater, rank.B));
                        res.DoubleValues.Add(new ClientValue<double>(HydrologyResources.ObservedGreaterAndForecastLesser, rank.C));
                        res.DoubleValues.Add(new ClientValue<double>(HydrologyResources.ObservedLesserAndForecastLesser, rank.D));
                        res.PointValues.Add(new ClientValue<Point[]>(HydrologyResources.Points, points.ToArray()));
                        result.Add(res);
                    }
                }
                return result.ToArray();
            }
            return new HydroMeteoClientValues[0];
        }

        /// <summary>
        /// Measures, per lead time, the absolute percentage error of forecasts against
        /// observations. It returns the share of errors up to 10, up to 30, up to 50 and above 50
        /// percent. Every lead time yields a group, with zero shares when no pair could be
        /// evaluated. An empty array comes back when there is no target data or no observations.
        /// </summary>
        public HydroMeteoClientValues[] ComputeCatchmentBias(HydroMeteoQuery query)
        {
            ValidationHelper.IsNotNull(query);
            var targetSample = GetTargetData(query);

            // Si pas de série de précipitation mesurée seules les données prévus sont remontées ce qui pose problème pour le calcul des rangs
            if (targetSample.Count == 0)
            {
                return new HydroMeteoClientValues[0];
            }

            //Calcul de l'écart entre les horaires de prévsions et d'observed
            var offsets = (from e in (from a in targetSample.Values
                                      from e in a
                                      select e.Time - e.GetForecastStartTime()).Distinct()
                           orderby e
                           select e).AsEnumerable();

            var maximumOffset = offsets.Max();

            // Observations are read up to EndTime plus the longest lead and resampled like the
            // target data; a 48 h lead reads two extra days.
            var measure = query.SourceSerie.GetDataSamples(query.StartTime, query.EndTime.Add(maximumOffset));

            var dico = ResampleDatas(measure.ToList());
            var threshold = query.Threshold;

            if (dico.Keys.Count > 0 && targetSample.Keys.Count > 0)
            {
                var intervals = new List<double> { 10, 30, 50 };

                var result = new List<HydroMeteoClientValues>();

                //Calcul du Biais (1.0 - R / O)) pour chaque horaire de prévision
                foreach (var offset in offsets)
                {
                    var biases = new List<double>();
                    foreach (var key in targetSample.Keys)
                    {
                        if (dico.ContainsKey(key.Add(offset)) && targetSample.ContainsKey(key))
                        {
                            var observed = dico[key.Add(offset)];
                            // The forecast is chosen by matching lead time, not valid time, and
                            // the first valid sample with that lead is used.
                            var forecast = targetSample[key].FirstOrDefault(e => e.Time - e.GetForecastStartTime() == offset && e.IsValidAndNotMissing());
                            if (forecast != null && forecast.IsValidAndNotMissing() && observed != null && observed.IsValidAndNotMissing())
                            {
                                // Zero observations are skipped because the error is relative to
                                // the observation; forecast 12 against observed 10 gives 100 × |2
                                // / 10| = 20.
                                if (observed.Value != 0)
                                    biases.Add(100 * Math.Abs((forecast.Value - observed.Value) / observed.Value));
                            }
                        }
                    }

                    //Calcul des rangs classés suivant les intervalles de biais
                    var count = (double)biases.Count;

                    var res = new HydroMeteoClientValues(offset.ToString("c", CultureInfo.InvariantCulture));

                    if (count > 0)
                    {
                        var values = new Dictionary<double, double>();
                        // Each band counts the biases still left that are at most its limit, then
                        // removes them, so every bias lands in exactly one band. Biases 5, 20, 40
                        // and 80 give 0.25 each for 10, 30, 50 and, below, 100.
                        foreach (var range in from r in intervals orderby r ascending select r)
                        {
                            values.Add(range, (from e in biases where e <= range select e).Count() / count);
                            biases.RemoveAll(e => e <= range);
                        }
                        // Key 100 holds everything above 50, including errors over 100 percent, so
                        // the four shares sum to 1.
                        values.Add(100, biases.Count / count);

                        foreach (var value in values.Keys)
                        {
                            // Entry names come from the band limit through double.ToString, giving
                            // "10", "30", "50" and "100".
                            res.DoubleValues.Add(new ClientValue<double>(value.ToString(), values[value]));
                        }

                        result.Add(res);
                    }
                    else
                    {
                        // With no evaluable pair, the same four band names are emitted with zero
                        // shares, keeping the group shape identical to the filled case.
                        foreach (var range in from r in intervals orderby r ascending select r)
                        {
                            res.DoubleValues.Add(new ClientValue<double>(range.ToString(), 0));
                        }
                        res.DoubleValues.Add(new ClientValue<double>("100", 0));
                        result.Add(res);
                    }
                }

                return result.ToArray();
            }
            return [];
        }

        /// <summary>
        /// Builds target samples keyed by forecast start time. In forecast mode the result stays
        /// empty unless three conditions hold: the area's RainSetting holds a RainfallModel, that
        /// model has one input named like the target series, and that input is spatial.
        /// SingleOrDefault throws if several inputs share the name. Without forecast mode, the
        /// target series is resampled like the observations, and each key maps to a one-element
        /// array.
        /// </summary>
        internal static Dictionary<DateTime, DataSample<double>[]> GetTargetData(HydroMeteoQuery query)
        {
            var result = new Dictionary<DateTime, DataSample<double>[]>();

            if (query.UseForecastForTarget)
            {
                // On récupère l'ensemble des dates de prévision de la série de pluie prévue sélectionnée
                var times = query.TargetSerie.GetAllForecastTimes(query.StartTime, query.EndTime);

                //On récupère l'ensemble des séries correspondant au schéma de pluie sur le bassin
                var rainsetting = query.Area.GetAttachedProperty<RainSetting>();
                if (rainsetting?.RainfallModel is RainfallModel rainfallModel)
                {
                    var input = rainfallModel.Inputs.SingleOrDefault(e => e.Name == query.TargetSerie.Name);
                    if (input != null)
                    {
                        if (input is SpatialRainfallInput spatial)
                        {
                            var spatialTimes = spatial.SpatialTimeSeries.GetAllForecastTimes(query.StartTime, query.EndTime);

                            //Liste de l'ensemble des échantillonnes contenus dans les séries de l'ensemble
                            var samplesList = new List<DataSample<double>>();

                            foreach (var time in spatialTimes)
                            {
                                //Si une série spatialisée de pluie contient des données prévus à l'heure de 
                                //prévision ou l'ensemble des échantillons prévisionnels collecté dans les séries de l'ensemble sera lancée
                                if (times.Contains(time))
                                {
                                    var subSerieSamples = query.TargetSerie.GetForecastDataSamples(time);

                                    //On rajoute les échantillons de cette série à la collection générique
                                    samplesList.AddRange(subSerieSamples);
                                }
                            }
                            // Samples are regrouped by their own forecast start time, and GroupBy
                            // guarantees the distinct keys that ToDictionary requires.
                            var dico = samplesList.GroupBy(e => e.GetForecastStartTime()).ToDictionary(e => e.Key, a => a.ToArray());

                            //On construit un dictionnaire pour les pas de temps intermédiaire et
                            //on aggrège au pas horaire    
                            foreach (var key in dico.Keys)
                            {
                                var forecastSamples = dico[key];
                                var min = forecastSamples.Min(e => e.Time);
                                var max = forecastSamples.Max(e => e.Time);

                                // Sub-hourly forecasts are summed into one-hour steps from the
                                // earliest to the latest sample time; a group whose samples share
                                // a single time has no span to aggregate and is kept as is.
                                if (max > min)
                                {
                                    var hourlySamples = InfluxDataSampleHelper.AggregateDataSamples(min, max, TimeSpan.FromHours(1), AggregationFunction.Sum, forecastSamples);
                                    result.Add(key, hourlySamples);
                                }
                                else
                                {
                                    result.Add(key, forecastSamples);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                ResampleDatas(query.TargetSerie.GetDataSamples(query.StartTime, query.EndTime).ToList()).ForEach(e => result.Add(e.Key, new[] { e.Value }));
            }
            return result;
        }

        /// <summary>
        /// Reads source observations from StartTime to EndTime plus maxOffset and resamples them
        /// like the target data.
        /// </summary>
        static Dictionary<DateTime, DataSample<double>> GetSourceData(HydroMeteoQuery query, TimeSpan maxOffset)
        {
            return ResampleDatas(query.SourceSerie.GetDataSamples(query.StartTime, query.EndTime.Add(maxOffset)).ToList());
        }

        /// <summary>
        /// Keeps valid, non-missing samples and takes the first sample for each distinct time. For
        /// each remaining time it then sums every kept value in [dt, dt + 1 h). Windows start at
        /// each timestamp rather than on a fixed grid and may overlap: 10:00 = 1, 10:30 = 2, 11:00
        /// = 3 gives 10:00 → 3, 10:30 → 5, 11:00 → 3. Cost grows with the square of the sample
        /// count.
        /// </summary>
        static Dictionary<DateTime, DataSample<double>> ResampleDatas(List<DataSample<double>> samples)
        {
            var dico = new Dictionary<DateTime, DataSample<double>>();
            var values = samples.Where(e => e.IsValidAndNotMissing()).ToList().GroupBy(e => e.Time).ToDictionary(e => e.Key, a => a.First());

            foreach (var dt in values.Keys)
            {
                var pas = from e in values where e.Key >= dt && e.Key < dt.AddHours(1) select e.Value;
                dico.Add(dt, InfluxDataSampleHelper.CreateRaw(dt, pas.Sum(e => e.Value), true));
            }
            return dico;
        }
      
        #endregion Methods

        #region Nested Types

        #region Objects

        /// <summary>
        /// Pairs a forecast time with an offset and derives the valid time as their sum; the
        /// integer constructor reads the offset as seconds, so 3600 gives one hour.
        /// </summary>
        private class SampleTime
        {
            #region Constructors

            public SampleTime(DateTime time, int offset)
            {
                this.ForecastTime = time;
                this.Offset = TimeSpan.FromSeconds(offset);
            }

            public SampleTime(DateTime time, TimeSpan offset)
            {
                this.ForecastTime = time;
                this.Offset = offset;
            }

            #endregion Constructors

            #region Properties

            public DateTime ForecastTime { get; set; }

            public DateTime Time => ForecastTime + Offset;

            public TimeSpan Offset { get; set; }

            #endregion Properties
        }

        #endregion Objects

        #endregion Nested Types
    }
}
