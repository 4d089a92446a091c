/*
 * Extends the hierarchy with a node listing every stored OldRainfallModel under the standard
 * models node. The node is added only when at least one model exists. Each model node gets child
 * nodes for the OldRainfallModelOutput entities whose Parent is that model, built recursively.
 */
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Hierarchies;

namespace FendaVia.Influx.Hydrology.Rainfall;

public class HierarchyBuilder : IHierarchyBuilderExtender
{
    private readonly IEntityStore store;
    public HierarchyBuilder(IEntityStore store)
    {
        this.store = store;
    }
    public void Extend(Hierarchy hierarchy)
    {
        ValidationHelper.IsNotNull(hierarchy, null);

        var oldRainfallModelNode = new HierarchyNode(LocalizableString.FromString(HydrologyResources.OldRainfallModel));
        foreach (var model in store.GetEntities<Entities.OldRainfallModel>())
        {
            oldRainfallModelNode.AddChild(ConvertToDataNode(model));
        }

        if (oldRainfallModelNode.HasChildren)
        {
            hierarchy.Find(StandardNodes.ModelsNodeId).AddChild(oldRainfallModelNode);
        }
    }

    private HierarchyNode ConvertToDataNode(EntityBase entity)
    {
        var entityNode = new EntityHierarchyNode(entity);

        // The store is queried again on every recursive call. Outputs that implement
        // ITimeSeriesBase are left out, together with anything beneath them.
        foreach (var output in store.GetEntities<OldRainfallModelOutput>().Where(e => e.Parent == entity).ToArray())
        {
            if (output is ITimeSeriesBase)
            {
                continue;
            }

            // Recursing on an output attaches any outputs whose Parent is that output.
            var outputNode = ConvertToDataNode(output);

            entityNode.AddChild(outputNode);
        }

        return entityNode;
    }
}
