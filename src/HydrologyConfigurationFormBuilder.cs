/*
 * Registers form layouts with the metadata service for five types: the old rainfall model and its
 * output, the hydrology model and its output, and the rainfall model. Each registration starts
 * with ForType and AllFieldsBehavior.None, then adds properties one at a time with Show. Some
 * properties sit at top level, and the rest are placed inside named groups. Every BeginGroup in
 * these chains is matched by an EndGroup before the next group or the end of the chain.
 */
using FendaVia.Em2s;
using Lordetro.Em2s.Configuration;
using Lordetro.Em2s.Configuration.Services;

namespace FendaVia.Influx.Hydrology
{
    public class HydrologyConfigurationFormBuilder : IFormMetadataBuilder
    {
        /// <summary>
        /// The service is checked with ValidationHelper.IsNotNull before any registration is made.
        /// Each Show lambda is compiled against its ForType type, so renaming a property there
        /// breaks this method at compile time.
        /// </summary>
        public void Configure(IFormMetadataService metadataService)
        {
            ValidationHelper.IsNotNull(metadataService);

            // The scheduler and the catchment stay outside any group. The remaining settings are
            // split into Duration, Calculs, Radar and Pluviometers groups.
            metadataService.ForType<OldRainfallModel>(AllFieldsBehavior.None)
                .Show(e => e.InfluxScheduler)
                .Show(e => e.Catchment)
                .BeginGroup(HydrologyResources.Duration, true)
                .Show(e => e.TimeStep)
                .Show(e => e.HindcastOffset)
                .Show(e => e.SpinupDuration)
                .Show(e => e.RunHistoryToKeep)
                .EndGroup()
                .BeginGroup(HydrologyResources.Calculs, true)
                .Show(e => e.HindCastOrigin)
                .Show(e => e.ForeCastOrigin)
                .Show(e => e.ComputeNetRain)
                .Show(e => e.ExportResults)
                .EndGroup()
                .BeginGroup(HydrologyResources.Radar, true)
                .Show(e => e.RadarTimeSeries)
                .Show(e => e.RadarMaximumForecastAgeing)
                .Show(e => e.RadarScaleFactor)
                .Show(e => e.SaveRadarRain)
                .EndGroup()
                .BeginGroup(HydrologyResources.Pluviometers, true)
                .Show(e => e.Pluviometers)
                .Show(e => e.PluviometerDistanceLimitKms)
                .Show(e => e.SavePluviometerRain)
                .EndGroup();

            // SubCatchment is left ungrouped, as it is for HydrologyModelOutput below. Both output
            // types also reuse the CalculatedSeries group title for their series.
            metadataService.ForType<OldRainfallModelOutput>(AllFieldsBehavior.None)
                .Show(e => e.SubCatchment)
                .BeginGroup(HydrologyResources.Waste, true)
                .Show(e => e.InitialLooses)
                .Show(e => e.DetectionWindowDuration)
                .Show(e => e.DryWeatherThreshold)
                .EndGroup()
                .BeginGroup(HydrologyResources.CalculatedSeries, true)
                .Show(e => e.RawRainTimeSeries)
                .Show(e => e.NetRainTimeSeries)
                .Show(e => e.RadarRainTimeSeries)
                .Show(e => e.PluviometerRainTimeSeries)
                .EndGroup();

            // Same Duration group as OldRainfallModel, with MaximumForecastDuration added.
            // RainfallModel is shown at top level next to the scheduler and the catchment, so the
            // linked rainfall model can be chosen on this form.
            metadataService.ForType<HydrologyModel>(AllFieldsBehavior.None)
                .Show(e => e.InfluxScheduler)
                .Show(e => e.Catchment)
                .Show(e => e.RainfallModel)
                .BeginGroup(HydrologyResources.Duration, true)
                .Show(e => e.TimeStep)
                .Show(e => e.HindcastOffset)
                .Show(e => e.SpinupDuration)
                .Show(e => e.RunHistoryToKeep)
                .Show(e => e.MaximumForecastDuration)
                .EndGroup();

            // Every numeric parameter that HydrologyModelOutput declares is listed in the
            // Parameters group. FlowTimeSeries is the only calculated series shown.
            metadataService.ForType<HydrologyModelOutput>(AllFieldsBehavior.None)
                .Show(e => e.SubCatchment)
                .BeginGroup(HydrologyResources.Parameters, true)
                .Show(e => e.DryWeatherFlow)
                .Show(e => e.ImperviousFactor)
                .Show(e => e.ReductionFactor)
                .Show(e => e.LengthFactor)
                .Show(e => e.SlopeFactor)
                .Show(e => e.Surface)
                .Show(e => e.NumberOfLinearStorage)
                .Show(e => e.KFactor)
                .EndGroup()
                .BeginGroup(HydrologyResources.CalculatedSeries, true)
                .Show(e => e.FlowTimeSeries)
                .EndGroup();
            
            // Unlike the other types here, RainfallModel shows nothing at top level. Even
            // InfluxScheduler and SpinupDuration sit inside Parameters, and the inputs get their
            // own group.
            metadataService.ForType<RainfallModel>(AllFieldsBehavior.None)
                .BeginGroup(HydrologyResources.Parameters, true)
                .Show(e => e.DisableForecastRecompute)
                .Show(e => e.LimitForecastRecompute)
                .Show(e => e.MaxRecomputePeriod)
                .Show(e => e.InfluxScheduler)
                .Show(e => e.SpinupDuration)
                .Show(e => e.RunHistoryToKeep)
                .Show(e => e.ExecutionTimeout)
                .EndGroup()
                .BeginGroup(HydrologyResources.Inputs, true)
                .Show(e => e.RawRainForecast)
                .Show(e => e.Inputs)
                .EndGroup();
        }
    }
}
