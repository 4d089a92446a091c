/*
 * Declares two computations that turn a hydro-meteo query into per-catchment client values.
 */
namespace FendaVia.Influx.Hydrology;

public interface IHydroMeteoManager
{
    HydroMeteoClientValues[] ComputeRankBySubCatchment(HydroMeteoQuery query);

    HydroMeteoClientValues[] ComputeCatchmentBias(HydroMeteoQuery query);
}
