// Stand-in for the Episerver CMS framework assemblies (EPiServer.Data, EPiServer.Framework, EPiServer.Web),
// which no registry serves: only what the plug-in and the example site call, kept in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Compilation;

namespace EPiServer.Data
{
    public class Identity { }

    public class EPiServerDataStoreAttribute : Attribute
    {
        public bool AutomaticallyCreateStore { get; set; }
        public bool AutomaticallyRemapStore { get; set; }
    }
}

namespace EPiServer.Data.Dynamic
{
    public class DynamicDataStore
    {
        private readonly List<object> _items = new List<object>();

        public IEnumerable<T> Items<T>()
        {
            lock (_items) return _items.OfType<T>().ToList();
        }

        public void Save(object value)
        {
            lock (_items) if (!_items.Contains(value)) _items.Add(value);
        }
    }

    public static class TypeExtensions
    {
        private static readonly ConcurrentDictionary<Type, DynamicDataStore> Stores = new ConcurrentDictionary<Type, DynamicDataStore>();

        public static DynamicDataStore GetOrCreateStore(this Type type) => Stores.GetOrAdd(type, t => new DynamicDataStore());
    }
}

namespace EPiServer.Framework
{
    public class InitializableModuleAttribute : Attribute { }

    public class ModuleDependencyAttribute : Attribute
    {
        /// <summary>
        /// The dependencies are ignored here. Episerver's engine uses them to run a module after
        /// the modules it depends on, but this stub runs modules in the order reflection lists
        /// them.
        /// </summary>
        public ModuleDependencyAttribute(params Type[] dependencies) { }
    }
}

namespace EPiServer.Framework.Initialization
{
    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }

    // Runs every [InitializableModule] of the site's assemblies.
    public class InitializationEngine
    {
        private readonly List<IInitializableModule> _modules = TypesWith<InitializableModuleAttribute>()
            .Select(t => (IInitializableModule)Activator.CreateInstance(t)).ToList();

        public void Initialize() => _modules.ForEach(m => m.Initialize(this));

        public void Uninitialize() => _modules.ForEach(m => m.Uninitialize(this));

        public static IEnumerable<Type> TypesWith<TAttribute>() where TAttribute : Attribute =>
            BuildManager.GetReferencedAssemblies().Cast<Assembly>().Where(a => !a.GlobalAssemblyCache)
                .SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(TAttribute), false));
    }
}

namespace EPiServer.Framework.Web.Resources
{
    public class ClientResourceRegistratorAttribute : Attribute { }

    public interface IClientResourceRegistrator
    {
        void RegisterResources(IRequiredClientResourceList requiredResources);
    }

    public interface IRequiredClientResourceList
    {
        ClientResourceSettings RequireScriptInline(string inlineScript);
    }

    public class ClientResourceSettings
    {
        private readonly RequiredClientResourceList _list;
        private readonly string _script;

        public ClientResourceSettings(RequiredClientResourceList list, string script)
        {
            _list = list;
            _script = script;
        }

        public void AtHeader() => _list.Header.Add(_script);

        public void AtFooter() => _list.Footer.Add(_script);
    }

    public class RequiredClientResourceList : IRequiredClientResourceList
    {
        public List<string> Header { get; } = new List<string>();
        public List<string> Footer { get; } = new List<string>();

        public ClientResourceSettings RequireScriptInline(string inlineScript) => new ClientResourceSettings(this, inlineScript);
    }
}

namespace EPiServer.Core
{
    public class ContentReference
    {
        public int ID { get; set; }
    }
}

namespace EPiServer.Web
{
    public class SiteDefinition
    {
        public static SiteDefinition Current { get; } = new SiteDefinition();
        /// <summary>
        /// The start page is fixed at ID 1 in this stub, while in Episerver it is whatever page the
        /// site definition names.
        /// </summary>
        public EPiServer.Core.ContentReference StartPage { get; } = new EPiServer.Core.ContentReference { ID = 1 };
    }
}

namespace EPiServer.Web.Mvc
{
    public class AuthorizeContentAttribute : Attribute { }

    public class VisitorGroupImpersonationAttribute : Attribute { }
}

namespace EPiServer.Commerce.Initialization
{
    public class InitializationModule { }
}

namespace Mediachase.Commerce.Initialization
{
    public class CommerceInitialization { }
}
