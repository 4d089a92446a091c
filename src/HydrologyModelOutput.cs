/*
 * Holds the numeric parameters of a hydrology model output. Each one is serialized, marked as
 * persistable configuration, and limited by a validation attribute: Range for the storage count
 * and two factors, PositiveValue for the rest. The constructor sets defaults for three of them,
 * and the other doubles start at the language default of 0.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.Hydrology
{
    [DataContract(Namespace = Consts.DataContractNamespace)]
    [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.HydrologyModelOutput))]
    public class HydrologyModelOutput : Entities.HydrologyModelOutput
    {
        public HydrologyModelOutput()
        {
            // 1 is the lowest count that Range(1, 10) allows. 1.0 for the impervious and reduction
            // factors is the top of their Range(0, 1). So these three defaults pass their own
            // checks.
            this.NumberOfLinearStorage = 1;
            this.ImperviousFactor = 1.0;
            this.ReductionFactor = 1.0;
        }

        /// <summary>
        /// DataAnnotations Range is inclusive at both ends, so any count from 1 to 10 validates,
        /// while 0 or 11 fails.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.NumberOfLinearStorage))]
        [Range(1, 10)]
        public int NumberOfLinearStorage { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.SurfaceHA))]
        [PositiveValue(false)]
        public double Surface { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.DryWeatherFlow))]
        [PositiveValue(true)]
        public double DryWeatherFlow { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.SlopeFactor))]
        [PositiveValue(true)]
        public double SlopeFactor { get; set; }

        /// <summary>
        /// Limited to 0 through 1 inclusive: for example 0.35 and 1.0 validate, and 1.2 or -0.1 do
        /// not. The same applies to ReductionFactor.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.ImperviousFactor))]
        [Range(0, 1)]
        public double ImperviousFactor { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.ReductionFactor))]
        [Range(0, 1)]
        public double ReductionFactor { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.LengthFactor))]
        [PositiveValue(false)]
        public double LengthFactor { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.KFactor))]
        [PositiveValue(false)]
        public double KFactor { get; set; }
    }
}
