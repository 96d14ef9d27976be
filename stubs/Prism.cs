// Stand-in for Prism (Prism.Ioc, Prism.Modularity), which is not served here: only the members the
// plug-in and its example host call. The container hands its work on to
// Microsoft.Extensions.DependencyInjection.
using System;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }
}

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
    }

    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    public interface IContainerExtension : IContainerRegistry, IContainerProvider
    {
        void Populate(IServiceCollection services);
    }

    /// <summary>
    /// Keeps every populated registration and resolves through a service provider built from them,
    /// so a transient registration gives a new instance on every resolve.
    /// </summary>
    public class ServiceContainer : IContainerExtension
    {
        private readonly IServiceCollection _services = new ServiceCollection();
        private ServiceProvider? _provider;

        public void Populate(IServiceCollection services)
        {
            foreach (var descriptor in services)
            {
                _services.Add(descriptor);
            }
            _provider = null;
        }

        public object Resolve(Type type)
        {
            _provider ??= _services.BuildServiceProvider();
            return _provider.GetRequiredService(type);
        }
    }
}
