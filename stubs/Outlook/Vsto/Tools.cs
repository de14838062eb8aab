// Stand-in for the VSTO runtime (Microsoft.Office.Tools.Common, Microsoft.Office.Tools.Ribbon and
// Microsoft.VisualStudio.Tools.Applications.Runtime): task panes, data cache, ribbon collections, startup attribute.
using System;
using System.Reflection;

namespace Microsoft.Office.Tools
{
    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object obj, string memberName);
        void StopCaching(object obj, string memberName);
        bool IsCached(object obj, string memberName);
        bool NeedsFill(object obj, string memberName);
    }

    /// <summary>
    /// This stub's collection has no Add method and never holds a task pane, unlike the VSTO
    /// CustomTaskPaneCollection, whose Add creates and returns a pane for a user control.
    /// </summary>
    public sealed class CustomTaskPaneCollection : IDisposable
    {
        private int initDepth;
        private bool disposed;

        internal CustomTaskPaneCollection()
        {
        }

        public void BeginInit()
        {
            CheckAlive();
            initDepth++;
        }

        public void EndInit()
        {
            CheckAlive();
            if (initDepth == 0)
                throw new InvalidOperationException("EndInit without BeginInit");
            initDepth--;
        }

        public void Dispose()
        {
            disposed = true;
        }

        private void CheckAlive()
        {
            if (disposed)
                throw new ObjectDisposedException("CustomTaskPanes");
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

    public abstract class RibbonCollectionBase
    {
        private readonly RibbonFactory factory;

        protected RibbonCollectionBase(RibbonFactory factory)
        {
            if (factory == null)
                throw new ArgumentNullException("factory");
            this.factory = factory;
        }

        // The add-in has no designer ribbons, so every window's collection is an empty one of the same type.
        protected T GetRibbonContextCollection<T>(object window) where T : RibbonCollectionBase
        {
            if (!(window is Microsoft.Office.Interop.Outlook.Explorer) && !(window is Microsoft.Office.Interop.Outlook.Inspector))
                throw new ArgumentException("not an Outlook window", "window");
            return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new object[] { factory }, null);
        }
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int number)
        {
            Number = number;
        }

        public int Number { get; private set; }
    }
}
