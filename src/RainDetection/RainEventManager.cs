/*
 * Creates, saves, reads, resets and deletes rain events through a repository. Extension methods
 * wrap a single event or id into the collection-based calls.
 */
using FendaVia.Em2s;
using FendaVia.Influx.SpecializedRepositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaVia.Influx.Hydrology.RainDetection
{
	public class RainEventManager : IRainEventManager
	{
		public RainEventManager(IRainEventRepository repository) => this.repository = repository;

		/// <summary>
		/// Rejects a start time whose Kind is not UTC and an empty area id, then saves the new
		/// event before returning it.
		/// </summary>
		public RainEvent Create(Guid areaId, DateTime startTime)
		{
			if (startTime.Kind != DateTimeKind.Utc)
			{
				throw new ArgumentException(HydrologyResources.NoUtcTime);
			}

			if (areaId == Guid.Empty)
			{
				throw new ArgumentNullException(nameof(areaId));
			}

			var rainEvent = new RainEvent
			{
				StartTime = startTime,
				EntityId = areaId
			};

			repository.SaveRainEvent(rainEvent);

			return rainEvent;
		}

		public void Save(IEnumerable<RainEvent> rainEvents)
		{
			foreach (var rainEvent in rainEvents)
			{
				repository.SaveRainEvent(rainEvent);
			}
		}

		public RainEvent[] Read(RainEventQuery query) => repository.GetRainEvents(query).ToArray();

		/// <summary>
		/// Loads the event by id, clears its computed results and saves it back, leaving the start
		/// time and area id untouched. A null or empty result does nothing.
		/// </summary>
		public void Reset(long eventId)
		{
			var query = new RainEventQuery(eventId);
			var rainEvents = repository.GetRainEvents(query);
			if (rainEvents != null && rainEvents.Count > 0)
			{
				// Only the first returned event is reset.
				var rainEvent = rainEvents.First();
				rainEvent.EndTime = null;
				rainEvent.Duration = null;
				rainEvent.Accumulation = null;
				rainEvent.Intensity = null;
				rainEvent.Accumulations = new List<ReturnPeriod>();
				rainEvent.ReturnPeriod = new ReturnPeriod();
				rainEvent.VariationCoefficient = null;
				repository.SaveRainEvent(rainEvent);
			}
		}

		public void Delete(IEnumerable<long> eventsIds)
		{
			foreach (var eventId in eventsIds)
			{
				repository.DeleteRainEvent(eventId);
			}
		}

		private readonly IRainEventRepository repository;
	}

	/// <summary>
	/// Each extension passes the manager to ValidationHelper.IsNotNull, then calls the collection
	/// overload with a one-element array.
	/// </summary>
	internal static class RainEventManagerExtensions
	{
		public static void Delete(this IRainEventManager rainEventManager, long eventId)
		{
			ValidationHelper.IsNotNull(rainEventManager, nameof(rainEventManager));

			rainEventManager.Delete(new long[] { eventId });
		}

		public static void Save(this IRainEventManager rainEventManager, RainEvent rainEvent)
		{
			ValidationHelper.IsNotNull(rainEventManager, nameof(rainEventManager));

			rainEventManager.Save(new RainEvent[] { rainEvent });
		}
	}
}
