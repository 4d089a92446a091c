/*
 * Declares create, save, query, reset and delete operations for rain events, which are identified
 * by area and numeric id.
 */
using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx.Hydrology.RainDetection;

public interface IRainEventManager
{
    RainEvent Create(Guid areaId, DateTime startTime);

    void Save(IEnumerable<RainEvent> rainEvents);

    RainEvent[] Read(RainEventQuery query);

    void Reset(long eventId);

    void Delete(IEnumerable<long> eventsIds);
}
