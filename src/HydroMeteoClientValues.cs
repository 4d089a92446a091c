/*
 * Serializable result group that holds a name plus lists of named numbers and named point arrays;
 * the manager returns one group for each lead time it evaluates.
 */
#nullable enable

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FendaVia.Influx.Hydrology
{
    [DataContract(Namespace = Consts.DataContractNamespace)]
    public class HydroMeteoClientValues
    {
        #region Constructors

        /// <summary>
        /// Both lists start empty, so entries can be added right after construction without null
        /// checks.
        /// </summary>
        public HydroMeteoClientValues(string name)
        {
            Name = name;
            this.PointValues = new List<ClientValue<Point[]>>();
            this.DoubleValues = new List<ClientValue<double>>();
        }

        #endregion Constructors

        #region Properties

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public List<ClientValue<double>> DoubleValues { get; set; }

        [DataMember]
        public List<ClientValue<Point[]>> PointValues { get; set; }

        #endregion Properties
    }
}
