/*
 * Records which time series and rain gauges feed each rain area for one rainfall model.
 * RegisterDependencies keeps the model's inputs that allow recompute and appends entries per area
 * and source kind to a shared list. The query members then read that list. Until
 * RegisterDependencies runs, Inputs is empty and every query returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Rainfall.Entities;
using FendaVia.Influx.Rainfall.Execution;

namespace FendaVia.Influx.Hydrology
{
    public class RainfallDependency
    {
        private readonly RainfallModel model;
        /// <summary>
        /// Replaced, not extended, by each RegisterDependencies call.
        /// </summary>
        private RainfallInput[] inputs;
        /// <summary>
        /// Appended on every RegisterDependencies call and never cleared, so registering an area
        /// twice adds its entries twice.
        /// </summary>
        private readonly List<AreaComputeInformation> computeInformations = new List<AreaComputeInformation>();

        public RainfallDependency(RainfallModel model)
        {
            this.model = model;
            inputs = Array.Empty<RainfallInput>();
        }

        /// <summary>
        /// Distinct uses the series' own equality, while GetAreasInfluencedBySeries matches on Id.
        /// </summary>
        public TimeSeriesBase[] Series => computeInformations.SelectMany(e => e.TimeSeries).Distinct().ToArray();
        public RainfallInput[] Inputs => inputs;

        public IEnumerable<AreaComputeInformation> GetAreasInfluencedBySeries(params ITimeSeriesBase[] inputSeries)
        {
            foreach (var information in computeInformations)
            {
                // An entry is yielded once, even when several of its series match.
                if (information.TimeSeries.Join(inputSeries, input => input.Id, serie => serie.Id, (input, serie) => input).Any())
                {
                    yield return information;
                }
            }
        }

        public RainGauge[] GetAllPluviometersForArea(RainArea area)
        {
            var filteredInformation = computeInformations.Where(e => e.Area == area);

            // Entries without gauges are skipped, and an unregistered area gives an empty array.
            return filteredInformation?.Where(e => e.Pluviometers != null).SelectMany(e => e.Pluviometers).ToArray() ?? Array.Empty<RainGauge>();
        }

        public void RegisterDependencies(params RainArea[] areas)
        {
            // These queries are lazy, so each Any and Select below re-reads model.Inputs for every
            // area.
            var pluviometerRainfallInputs = model.Inputs.OfType<PluviometerRainfallInput>().Where(input => input.EnableRecompute);
            var spatialRainfallInputs = model.Inputs.OfType<SpatialRainfallInput>().Where(input => input.EnableRecompute);
            var meteoModelRainfallInputs = model.Inputs.OfType<MeteoModelRainfallInput>().Where(input => input.EnableRecompute);
            var allInputs = new List<RainfallInput>();
            allInputs.AddRange(pluviometerRainfallInputs);
            allInputs.AddRange(spatialRainfallInputs);
            allInputs.AddRange(meteoModelRainfallInputs);
            inputs = allInputs.ToArray();

            foreach (var area in areas)
            {
                var information = new List<AreaComputeInformation>();
                var setting = area.GetAttachedProperty<RainSetting>();

                // Skips only an area whose setting exists and is not linked. With a null setting,
                // null == false is false, so the area is kept.
                if (setting?.IsLinkedWithRainfallModel(model) == false)
                {
                    continue;
                }

                // Gauge entries need a setting with at least one gauge. Spatial and meteo entries
                // are added even without a setting, one per input; for example, two spatial inputs
                // give two entries.
                if (pluviometerRainfallInputs.Any() && setting?.Pluviometers?.Count > 0)
                {
                    information.Add(new AreaComputeInformation(area, setting.Pluviometers));
                }

                if (spatialRainfallInputs.Any())
                {
                    var informationPerModels = spatialRainfallInputs.Select(input => new AreaComputeInformation(area, input.SpatialTimeSeries));
                    information.AddRange(informationPerModels);
                }

                if (meteoModelRainfallInputs.Any())
                {
                    var informationPerModels = meteoModelRainfallInputs.Select(input => new AreaComputeInformation(area, input.ScalarTimeSeries));
                    information.AddRange(informationPerModels);
                }

                computeInformations.AddRange(information);
            }
        }
    }
}
