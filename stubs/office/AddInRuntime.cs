// Stand-in: the Office add-in runtime (Visual Studio Tools for Office: namespaces
// Microsoft.Office.Tools, Microsoft.Office.Tools.Outlook, Microsoft.Office.Tools.Ribbon and
// Microsoft.VisualStudio.Tools.Applications.Runtime), which loads an Outlook add-in and drives its
// start-up and shutdown. A host builds new Factory(application), constructs the add-in with
// (factory, serviceProvider), then calls Load() (start-up; RibbonExtensibility is then the add-in's
// ribbon) and at the end Unload() (shutdown).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using OutlookApplication = Microsoft.Office.Interop.Outlook.Application;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    /// <summary>
    /// Marks the add-in's entry class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index)
        {
            Index = index;
        }

        public int Index { get; private set; }
    }

    /// <summary>
    /// The store of an add-in's cached data members; a host offers one through the service provider.
    /// </summary>
    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }

        void FillCachedData(object hostItem);

        void StartCaching(object hostItem, string memberName);

        void StopCaching(object hostItem, string memberName);

        bool IsCached(object hostItem, string memberName);

        bool NeedsFill(object hostItem, string memberName);
    }
}

namespace Microsoft.Office.Tools
{
    /// <summary>
    /// The base of an add-in: the start-up steps the designer code overrides, and the Startup and
    /// Shutdown events.
    /// </summary>
    public abstract class AddInBase
    {
        private readonly IServiceProvider serviceProvider;

        protected AddInBase(IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            this.serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;

        public event EventHandler Shutdown;

        /// <summary>
        /// The add-in's ribbon, asked for by Load.
        /// </summary>
        public IRibbonExtensibility RibbonExtensibility { get; private set; }

        /// <summary>
        /// The service provider's cached-data store, if it offers one.
        /// </summary>
        protected ICachedDataProvider DataHost
        {
            get { return serviceProvider == null ? null : serviceProvider.GetService(typeof(ICachedDataProvider)) as ICachedDataProvider; }
        }

        protected IServiceProvider ServiceProvider { get { return serviceProvider; } }

        /// <summary>
        /// Starts the add-in in the runtime's order: Initialize, InitializeDataBindings, the ribbon
        /// request (CreateRibbonExtensibilityObject, before Startup as in Office), then
        /// FinishInitialization, which raises Startup.
        /// </summary>
        public void Load()
        {
            Initialize();
            InitializeDataBindings();
            RibbonExtensibility = CreateRibbonExtensibilityObject();
            FinishInitialization();
        }

        /// <summary>
        /// Shuts the add-in down: OnShutdown, which raises Shutdown.
        /// </summary>
        public void Unload()
        {
            OnShutdown();
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        protected virtual void Initialize()
        {
        }

        protected virtual void InitializeDataBindings()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        protected virtual void OnStartup()
        {
            if (Startup != null)
            {
                Startup(this, EventArgs.Empty);
            }
        }

        protected virtual void OnShutdown()
        {
            if (Shutdown != null)
            {
                Shutdown(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The add-in's task panes; this add-in shows none, so the collection only takes part in the
    /// designer code's init and dispose.
    /// </summary>
    public sealed class CustomTaskPaneCollection : IDisposable
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public sealed class RibbonFactory
    {
        internal RibbonFactory()
        {
        }
    }

    /// <summary>
    /// The add-in's ribbons, with one collection of the same kind per window (explorer or inspector).
    /// </summary>
    public abstract class RibbonCollectionBase
    {
        private readonly RibbonFactory factory;
        private readonly Dictionary<object, RibbonCollectionBase> windows = new Dictionary<object, RibbonCollectionBase>();

        protected RibbonCollectionBase(RibbonFactory factory)
        {
            this.factory = factory;
        }

        protected T GetRibbonContextCollection<T>(object context) where T : RibbonCollectionBase
        {
            RibbonCollectionBase collection;
            if (!windows.TryGetValue(context, out collection))
            {
                collection = (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { factory }, null);
                windows.Add(context, collection);
            }

            return (T)collection;
        }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    /// <summary>
    /// Made by the host over the Outlook application the add-in is loaded into.
    /// </summary>
    public class Factory
    {
        private readonly RibbonFactory ribbonFactory = new RibbonFactory();

        public Factory(OutlookApplication application)
        {
            Application = application;
        }

        public OutlookApplication Application { get; private set; }

        public Microsoft.Office.Tools.CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent)
        {
            return new Microsoft.Office.Tools.CustomTaskPaneCollection();
        }

        public RibbonFactory GetRibbonFactory()
        {
            return ribbonFactory;
        }
    }

    /// <summary>
    /// An Outlook form region; this runtime hosts none.
    /// </summary>
    public interface IFormRegion
    {
    }

    public class FormRegionCollectionBase : ReadOnlyCollection<IFormRegion>
    {
        public FormRegionCollectionBase(IList<IFormRegion> list)
            : base(list)
        {
        }
    }

    public sealed class FormRegionCollection : FormRegionCollectionBase
    {
        public FormRegionCollection(IList<IFormRegion> list)
            : base(list)
        {
        }
    }

    public abstract class OutlookAddInBase : Microsoft.Office.Tools.AddInBase
    {
        private readonly Factory factory;

        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
            : base(serviceProvider, primaryCookie, identifier)
        {
            this.factory = factory;
        }

        /// <summary>
        /// The factory's application when it is of the asked type, else the service provider's.
        /// </summary>
        protected T GetHostItem<T>(Type type, string primaryCookie)
        {
            object item = type.IsInstanceOfType(factory.Application) ? factory.Application : ServiceProvider == null ? null : ServiceProvider.GetService(type);
            if (item == null)
            {
                throw new ArgumentException("The host has no item " + primaryCookie + " of type " + type + ".");
            }

            return (T)item;
        }

        /// <summary>
        /// The add-in's form regions: none, as this runtime hosts none.
        /// </summary>
        public IList<IFormRegion> GetFormRegions()
        {
            return new List<IFormRegion>();
        }

        /// <summary>
        /// The form regions shown in a window, as a collection of the given type.
        /// </summary>
        public object GetFormRegions(object window, Type collectionType)
        {
            return Activator.CreateInstance(collectionType, GetFormRegions());
        }
    }
}
