/*
 * Registers the three script nodes as transient services by filling a ServiceCollection and
 * populating the Prism container from it. Initialization does nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Flow.Script.Nodes;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Flow.Script
{
    [AutoRegister]
    public class ScriptModule : IModule
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            var services = new ServiceCollection();
            // Transient resolution gives each node its own instance, so per-node state such as the
            // C# script cache is not shared.
            services.AddTransient<CSharpScriptNode>();
            services.AddTransient<EvalNode>();
            services.AddTransient<STScriptNode>();
            ((IContainerExtension)containerRegistry).Populate(services);
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
