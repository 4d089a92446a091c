/*
 * Serializable point that pairs X and Y values with a timestamp and an optional hour offset; the
 * empty constructor serves serializers.
 */
using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.Hydrology
{
    [DataContract(Namespace = "http://schemas.vendor.example/influx/hydrology/1.0.0")]
    public class Point
    {
        public Point()
        { }

        public Point(double x, double y, DateTime date)
        {
            X = x;
            Y = y;
            Date = date;
        }

        [DataMember]
        public double X { get; set; }

        [DataMember]
        public double Y { get; set; }

        [DataMember]
        public DateTime Date { get; set; }

        /// <summary>
        /// Neither constructor sets this, so it stays null unless assigned.
        /// </summary>
        [DataMember]
        public double? OffsetHours { get; set; }
    }
}
