// Stand-in for the host platform: application building blocks (modularity, configurator, shell, menus, form metadata) and the runtime initialization context.
using System.Linq.Expressions;
using System.Reflection;
using FendaVia.Em2s;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.Menu;
using Lordetro.Em2s.Application.Shell;
using Lordetro.Em2s.Application.Web.API.Abstractions.Menu;
using Lordetro.Em2s.Configuration;
using Lordetro.Em2s.Configuration.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Lordetro.Em2s.Application.BuildingBlocks.Modularity
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(Type moduleType)
        {
        }
    }

    // What modules registered during initialization.
    public class Features
    {
        public ConfiguratorOptions ConfiguratorOptions { get; } = new ConfiguratorOptions();

        public ShellOptions ShellOptions { get; } = new ShellOptions();
    }
}

namespace Lordetro.Em2s.Application.Configurator
{
    public class ConfiguratorOptions
    {
        public List<Assembly> EntityAssemblies { get; } = new List<Assembly>();

        public List<Type> ObjectTypes { get; } = new List<Type>();

        public List<Type> FormMetadataBuilderTypes { get; } = new List<Type>();

        public void RegisterObjectEntitiesFromAssembly(Assembly assembly) => EntityAssemblies.Add(assembly);

        public void RegisterObject<T>() => ObjectTypes.Add(typeof(T));

        public void RegisterConfiguratorFormMetadataBuilder<T>()
            where T : IFormMetadataBuilder
            => FormMetadataBuilderTypes.Add(typeof(T));
    }

    public static class ConfiguratorFeaturesExtensions
    {
        public static Features Configurator(this Features features, Action<ConfiguratorOptions> configure)
        {
            configure(features.ConfiguratorOptions);
            return features;
        }
    }
}

namespace Lordetro.Em2s.Application.Shell
{
    public class ShellOptions
    {
        public MenusOptions Menus { get; } = new MenusOptions();
    }

    public static class ShellFeaturesExtensions
    {
        public static Features Shell(this Features features, Action<ShellOptions> configure)
        {
            configure(features.ShellOptions);
            return features;
        }
    }
}

namespace Lordetro.Em2s.Application.Menu
{
    public class MenusOptions
    {
        public List<Type> MenuProviderTypes { get; } = new List<Type>();

        public void RegisterMenuProvider<T>()
            where T : MenuProvider
            => MenuProviderTypes.Add(typeof(T));
    }

    public static class ShellOptionsMenuExtensions
    {
        public static ShellOptions ConfigureMenus(this ShellOptions options, Action<MenusOptions> configure)
        {
            configure(options.Menus);
            return options;
        }
    }
}

namespace Lordetro.Em2s.Application.Web.API.Abstractions.Menu
{
    public class MenuItemBuildContext
    {
    }

    public abstract class MenuItemBase
    {
        public LocalizableString Text { get; protected set; }

        public int Order { get; protected set; }
    }

    public class MenuItemRouterLink : MenuItemBase
    {
        private readonly List<string> profilesPermissions = new List<string>();

        public string RouterLink { get; private set; }

        public string IconCssClass { get; private set; }

        public IReadOnlyList<string> ProfilesPermissions => profilesPermissions;

        public static MenuItemRouterLink Create(LocalizableString text, MenuItemBuildContext context) => new MenuItemRouterLink { Text = text };

        public MenuItemRouterLink WithRouterLink(string routerLink)
        {
            RouterLink = routerLink;
            return this;
        }

        public MenuItemRouterLink WithIconCssClass(string iconCssClass)
        {
            IconCssClass = iconCssClass;
            return this;
        }

        public MenuItemRouterLink WithOrder(int order)
        {
            Order = order;
            return this;
        }

        public MenuItemRouterLink WithProfilesPermissions(params string[] permissions)
        {
            profilesPermissions.AddRange(permissions);
            return this;
        }
    }

    public abstract class MenuProvider
    {
        protected MenuProvider(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        protected IServiceProvider ServiceProvider { get; }

        public Task<IReadOnlyList<MenuItemBase>> GetMenuItems(MenuItemBuildContext context) => GetMenuItemsAsync(context);

        protected abstract Task<IReadOnlyList<MenuItemBase>> GetMenuItemsAsync(MenuItemBuildContext menuItemBuildContext);
    }
}

namespace Lordetro.Em2s.Configuration
{
    public enum AllFieldsBehavior
    {
        None,
        All
    }

    public interface IFormMetadataBuilder
    {
        void Configure(IFormMetadataService metadataService);
    }
}

namespace Lordetro.Em2s.Configuration.Services
{
    public interface IFormMetadataService
    {
        FormTypeMetadataBuilder<T> ForType<T>(AllFieldsBehavior allFieldsBehavior);
    }

    // A group of shown properties; Title is null for properties shown outside any group.
    public class FormGroupMetadata
    {
        public FormGroupMetadata(string title)
        {
            Title = title;
        }

        public string Title { get; }

        public List<string> Properties { get; } = new List<string>();
    }

    public class FormTypeMetadata
    {
        public FormTypeMetadata(Type type, AllFieldsBehavior allFieldsBehavior)
        {
            Type = type;
            AllFieldsBehavior = allFieldsBehavior;
        }

        public Type Type { get; }

        public AllFieldsBehavior AllFieldsBehavior { get; }

        public List<FormGroupMetadata> Groups { get; } = new List<FormGroupMetadata>();
    }

    public class FormTypeMetadataBuilder<T>
    {
        private readonly FormTypeMetadata metadata;
        private FormGroupMetadata current;

        public FormTypeMetadataBuilder(FormTypeMetadata metadata)
        {
            this.metadata = metadata;
        }

        public FormTypeMetadataBuilder<T> Show<TProp>(Expression<Func<T, TProp>> property)
        {
            var body = property.Body;
            while (body is UnaryExpression unary)
            {
                body = unary.Operand;
            }

            var member = body as MemberExpression ?? throw new ArgumentException("The expression must select a member.", nameof(property));
            if (current == null)
            {
                current = new FormGroupMetadata(null);
                metadata.Groups.Add(current);
            }

            current.Properties.Add(member.Member.Name);
            return this;
        }

        public FormTypeMetadataBuilder<T> BeginGroup(string title, bool isExpanded)
        {
            current = new FormGroupMetadata(title);
            metadata.Groups.Add(current);
            return this;
        }

        public FormTypeMetadataBuilder<T> EndGroup()
        {
            current = null;
            return this;
        }
    }

    public class FormMetadataService : IFormMetadataService
    {
        public Dictionary<Type, FormTypeMetadata> Forms { get; } = new Dictionary<Type, FormTypeMetadata>();

        public FormTypeMetadataBuilder<T> ForType<T>(AllFieldsBehavior allFieldsBehavior)
        {
            var metadata = new FormTypeMetadata(typeof(T), allFieldsBehavior);
            Forms[typeof(T)] = metadata;
            return new FormTypeMetadataBuilder<T>(metadata);
        }
    }
}

namespace FendaVia.Em2s.Runtime
{
    public class RuntimeInitializationContext
    {
        public Features Features { get; set; } = new Features();

        public IServiceCollection Services { get; set; } = new ServiceCollection();
    }
}
