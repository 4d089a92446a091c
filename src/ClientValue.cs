/*
 * Serializable pair of a display name and a value of any type, used as one named entry inside
 * result groups.
 */
#nullable enable

using System.Runtime.Serialization;

namespace FendaVia.Influx.Hydrology
{
    [DataContract(Namespace = Consts.DataContractNamespace)]
    public class ClientValue<TValue>
    {
        public ClientValue(string name, TValue value)
        {
            this.Value = value;
            this.Name = name;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public TValue Value { get; set; }
    }
}
