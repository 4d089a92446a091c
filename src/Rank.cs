/*
 * Builds a two-by-two contingency count from paired reference and target values against one
 * threshold.
 */
using System.Collections.Generic;

namespace FendaVia.Influx.Hydrology
{
    internal class Rank
    {
        public Rank()
        {
        }

        /// <summary>
        /// Target is read at every reference index, so it needs at least as many items. A counts
        /// pairs where both are at or above the threshold, B where only the target is, C where only
        /// the reference is, and D where neither is. For example, with threshold 5, reference 6 and
        /// target 3 adds to C.
        /// </summary>
        public Rank(List<double> references, List<double> target, double threshold)
        {
            for (var i = 0; i < references.Count; i++)
            {
                if (references[i] >= threshold)
                {
                    if (target[i] >= threshold)
                    {
                        A++;
                    }
                    else
                    {
                        C++;
                    }
                }
                else
                {
                    if (target[i] >= threshold)
                    {
                        B++;
                    }
                    else
                    {
                        D++;
                    }
                }
            }
        }

        public double A { get; internal set; }
        public double B { get; internal set; }
        public double C { get; internal set; }
        public double D { get; internal set; }
    }
}
