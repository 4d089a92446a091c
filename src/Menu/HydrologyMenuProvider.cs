/*
 * Adds a single rain events entry to the application menu, linking to /rain with a rainy cloud
 * icon at order 45. The entry is tied to the rainfall view permission.
 */
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s;
using FendaVia.Influx.Client;
using FendaVia.Influx.Security;
using Lordetro.Em2s.Application.Web.API.Abstractions.Menu;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FendaVia.Influx.Hydrology.Menu
{
	public class HydrologyMenuProvider : MenuProvider
	{
		public HydrologyMenuProvider(IServiceProvider serviceProvider) : base(serviceProvider)
		{
		}

		protected override Task<IReadOnlyList<MenuItemBase>> GetMenuItemsAsync(MenuItemBuildContext menuItemBuildContext)
		{
			var menuItems = new List<MenuItemBase>
			{
				MenuItemRouterLink.Create(LocalizableString.FromResource(() => MenuResources.RAINEVENTS), menuItemBuildContext)
					.WithRouterLink("/rain")
					.WithIconCssClass("aqvz-i aqvz-i aqvz-i--rainy_cloud")
					.WithOrder(45)
					.WithProfilesPermissions(InfluxHierarchicalPermissions.RainFallView)
			};

			// The list is built synchronously, so it is returned as an already completed task.
			return Task.FromResult<IReadOnlyList<MenuItemBase>>(menuItems);
		}
	}
}
