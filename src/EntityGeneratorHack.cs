/*
 * An abstract InfluxEntity subclass with no logic of its own that exposes two run-parameter types,
 * a rain parameter type and the pixel assignment type as serialized data members.
 */
using System.Runtime.Serialization;
using FendaVia.Em2s;

namespace FendaVia.Influx.Hydrology
{
    [DataContract(Name = "EntityGeneratorHack", Namespace = Consts.DataContractNamespace)]
    public abstract class EntityGeneratorHack : InfluxEntity
    {
        /// <summary>
        /// All four properties take their display name from the same MockProperty resource, so
        /// their labels do not tell them apart.
        /// </summary>
        [DataMember]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.MockProperty))]
        public Rainfall.OldRainfallRunUserParameters RainfallRunUserParameters { get; set; }

        [DataMember]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.MockProperty))]
        public Hydrologic.HydrologyRunUserParameters HydrologyRunUserParameters { get; set; }

        [DataMember]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.MockProperty))]
        public RainfallUserRunUserParameters RainfallUserRunUserParameters { get; set; }

        [DataMember]
        [LocalizableDisplayName(typeof(HydrologyResources), nameof(HydrologyResources.MockProperty))]
        public PixelAssignation PixelAssignation { get; set; }
    }
}
