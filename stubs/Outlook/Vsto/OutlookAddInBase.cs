// Stand-in for the VSTO Outlook runtime's add-in base class (Microsoft.Office.Tools.Outlook.OutlookAddInBase).
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;

namespace Microsoft.Office.Tools.Outlook
{
    public abstract class OutlookAddInBase
    {
        private readonly IServiceProvider serviceProvider;
        private readonly List<KeyValuePair<object, IFormRegion>> regions = new List<KeyValuePair<object, IFormRegion>>();
        private object host;
        private int initDepth;

        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            if (factory == null || serviceProvider == null)
                throw new ArgumentNullException(factory == null ? "factory" : "serviceProvider");
            this.serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected object DataHost
        {
            get { return serviceProvider.GetService(typeof(ICachedDataProvider)); }
        }

        protected internal virtual void Initialize()
        {
            host = serviceProvider.GetService(typeof(Microsoft.Office.Interop.Outlook.Application));
            if (host == null)
                throw new InvalidOperationException("the host provides no Outlook application");
        }

        protected internal abstract void InitializeDataBindings();

        protected internal virtual void FinishInitialization()
        {
            OnStartup();
        }

        /// <summary>
        /// Returns null unless overridden, so ribbons built with the VSTO ribbon designer are not
        /// turned into a ribbon here as the VSTO runtime does.
        /// </summary>
        protected internal virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        protected virtual void OnStartup()
        {
            if (Startup != null)
                Startup(this, EventArgs.Empty);
        }

        protected internal virtual void OnShutdown()
        {
            if (Shutdown != null)
                Shutdown(this, EventArgs.Empty);
        }

        public void BeginInit()
        {
            initDepth++;
        }

        public void EndInit()
        {
            if (initDepth == 0)
                throw new InvalidOperationException("EndInit without BeginInit");
            initDepth--;
        }

        protected T GetHostItem<T>(Type type, string primaryCookie)
        {
            if (host == null || !type.IsInstanceOfType(host))
                throw new InvalidOperationException("no host item " + primaryCookie + " of type " + type.Name);
            return (T)host;
        }

        public IList<IFormRegion> GetFormRegions()
        {
            return Regions(null);
        }

        public FormRegionCollectionBase GetFormRegions(Explorer explorer, Type formRegionCollectionType)
        {
            return Wrap(Regions(explorer), formRegionCollectionType);
        }

        public FormRegionCollectionBase GetFormRegions(Inspector inspector, Type formRegionCollectionType)
        {
            return Wrap(Regions(inspector), formRegionCollectionType);
        }

        internal void AddFormRegion(object window, IFormRegion region)
        {
            lock (regions)
                regions.Add(new KeyValuePair<object, IFormRegion>(window, region));
        }

        internal IList<IFormRegion> RemoveFormRegions(object window)
        {
            lock (regions)
            {
                IList<IFormRegion> found = Regions(window);
                regions.RemoveAll(p => window == null || p.Key == window);
                return found;
            }
        }

        private IList<IFormRegion> Regions(object window)
        {
            lock (regions)
                return regions.FindAll(p => window == null || p.Key == window).ConvertAll(p => p.Value);
        }

        private static FormRegionCollectionBase Wrap(IList<IFormRegion> list, Type type)
        {
            return (FormRegionCollectionBase)Activator.CreateInstance(type,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { list }, null);
        }
    }
}
