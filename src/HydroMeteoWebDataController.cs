/*
 * Exposes three POST endpoints under api/v1/hydrometeo. The rain-events endpoint reads the rain
 * events of one entity over a time window, wraps each with the precipitation and intensity
 * quantities, and adds a return-period colour legend when that entity's node in the default
 * hierarchy is a RainArea with a classification. The rank and bias endpoints let the query resolve
 * itself against the hierarchy service and then pass it to the hydro-meteo manager.
 */
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Mvc;
using FendaVia.Em2s;
using FendaVia.Influx.Client;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Hydrology.RainDetection;
using FendaVia.Influx.SpecializedRepositories;

namespace FendaVia.Influx.Hydrology
{
    [Route("api/v1/hydrometeo")]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class HydroMeteoWebDataController : ControllerBase
    {
        private readonly IQuantityService quantityService;
        private readonly IHierarchyService hierarchyService;
        private readonly IRainEventManager rainEventManager;
        private readonly IHydroMeteoManager hydroMeteoManager;

        public HydroMeteoWebDataController([NotNull] IHierarchyService hierarchyService, [NotNull] IQuantityService quantityService, [NotNull] IRainEventManager rainEventManager, [NotNull] IHydroMeteoManager hydroMeteoManager)
        {
            ValidationHelper.IsNotNull(quantityService);
            ValidationHelper.IsNotNull(hierarchyService);
            ValidationHelper.IsNotNull(rainEventManager);
            ValidationHelper.IsNotNull(hydroMeteoManager);

            this.quantityService = quantityService;
            this.hierarchyService = hierarchyService;
            this.rainEventManager = rainEventManager;
            this.hydroMeteoManager = hydroMeteoManager;
        }

        [HttpPost, Route("rainEvents")]
        public async Task<ClientRainEvents> GetHydroMeteoRainEvents(WebDataSamplesQuery query)
        {
            // These checks have to come before query.EntityId.Value is read. EntityId is nullable,
            // and reading .Value on a null EntityId would throw.
            WebServiceValidationHelper.IsNotNull(query, "query");
            WebServiceValidationHelper.IsNotNull(query.EntityId, "entityId");

            var clientRainEvents = new ClientRainEvents();
            // Only the entity id is checked; StartTime and EndTime go into the rain event query as
            // given.
            var rainEventQuery = new RainEventQuery(query.EntityId.Value, query.StartTime, query.EndTime);
            // Both quantities are looked up once and shared by every event wrapper built below.
            var intensityQuantity = quantityService.GetQuantity(StandardQuantities.RainIntensity);
            var precipitationQuantity = quantityService.GetQuantity(StandardQuantities.Precipitations);
            var clientEvents = rainEventManager.Read(rainEventQuery);

            // An empty read leaves Events empty, but the legend is still looked up.
            clientRainEvents.Events.AddRange(clientEvents.Select(e => new ClientRainEvent(e, precipitationQuantity, intensityQuantity)));

            var node = hierarchyService.GetNode(StandardHierarchies.Default, query.EntityId.Value);

            // When there is no node, or the entity is not a RainArea, the legend stays empty and
            // the events are still returned.
            if (node != null && node.Entity is RainArea rainArea)
            {
                var information = rainArea.GetAttachedProperty<RainSetting>();

                // The null-conditional covers a missing RainSetting as well as a missing
                // classification.
                if (information?.Classification != null)
                {
                    // The legend gets one label and colour pair per return-period input, in input
                    // order.
                    var legend = information.Classification.ReturnPeriod.Inputs.Select(e => new ColorScaleLabelValue(e.Label, e.Color));
                    clientRainEvents.Legend.AddRange(legend);
                }
            }

            return clientRainEvents;
        }

        [HttpPost, Route("rank")]
        public HydroMeteoClientValues[] GetRankBySubCatchment(HydroMeteoQuery query)
        {
            WebServiceValidationHelper.IsNotNull(query, "query");
            // Process must run before the manager is called, because the manager receives this
            // same query object after the hierarchy service has been applied to it.
            query.Process(hierarchyService);
            return hydroMeteoManager.ComputeRankBySubCatchment(query);
        }

        [HttpPost, Route("bias")]
        public HydroMeteoClientValues[] GetCatchmentBias(HydroMeteoQuery query)
        {
            WebServiceValidationHelper.IsNotNull(query, "query");
            query.Process(hierarchyService);
            return hydroMeteoManager.ComputeCatchmentBias(query);
        }
    }
}
