// Stand-in for the VSTO Outlook runtime (Microsoft.Office.Tools.Outlook): factory, form regions and their manifest.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Ribbon;
using OutlookStandIn.Vsto;

namespace Microsoft.Office.Tools.Outlook
{
    public sealed class Factory
    {
        private readonly RibbonFactory ribbonFactory = new RibbonFactory();

        internal Factory()
        {
        }

        public FormRegionManifest CreateFormRegionManifest()
        {
            return new FormRegionManifest();
        }

        public FormRegionInitializingEventArgs CreateFormRegionInitializingEventArgs(object outlookItem,
            OlFormRegionMode formRegionMode, OlFormRegionSize formRegionSize, bool cancel)
        {
            return new FormRegionInitializingEventArgs(outlookItem, formRegionMode, formRegionSize, cancel);
        }

        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider,
            object hostItemProvider, string primaryCookie, string identifier, object containerComponent)
        {
            return new CustomTaskPaneCollection();
        }

        public RibbonFactory GetRibbonFactory()
        {
            return ribbonFactory;
        }
    }

    public sealed class FormRegionManifest
    {
        internal FormRegionManifest()
        {
            ShowInspectorRead = true;
            ShowReadingPane = true;
        }

        public string FormRegionName { get; set; }
        public FormRegionType FormRegionType { get; set; }
        public bool ShowInspectorRead { get; set; }
        public bool ShowReadingPane { get; set; }
    }

    public class FormRegionInitializingEventArgs : CancelEventArgs
    {
        public FormRegionInitializingEventArgs(object outlookItem, OlFormRegionMode formRegionMode,
            OlFormRegionSize formRegionSize, bool cancel) : base(cancel)
        {
            OutlookItem = outlookItem;
            FormRegionMode = formRegionMode;
            FormRegionSize = formRegionSize;
        }

        public object OutlookItem { get; private set; }
        public OlFormRegionMode FormRegionMode { get; private set; }
        public OlFormRegionSize FormRegionSize { get; private set; }
    }

    public delegate void FormRegionInitializingEventHandler(object sender, FormRegionInitializingEventArgs e);

    public enum FormRegionKindConstants
    {
        WindowsForms = 1
    }

    public enum FormRegionType
    {
        /// <summary>
        /// Only Adjoining is defined here; the VSTO enum also has Separate, Replacement and
        /// ReplaceAll.
        /// </summary>
        Adjoining = 1
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class FormRegionMessageClassAttribute : Attribute
    {
        public const string Note = "IPM.Note";

        public FormRegionMessageClassAttribute(string messageClass)
        {
            MessageClass = messageClass;
        }

        public string MessageClass { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class FormRegionNameAttribute : Attribute
    {
        public FormRegionNameAttribute(string regionName)
        {
            RegionName = regionName;
        }

        public string RegionName { get; private set; }
    }

    public interface IFormRegion
    {
    }

    public interface IFormRegionFactory
    {
        FormRegionManifest Manifest { get; }
        FormRegionKindConstants Kind { get; }
        IFormRegion CreateFormRegion(FormRegion formRegion);
        byte[] GetFormRegionStorage(object outlookItem, OlFormRegionMode formRegionMode, OlFormRegionSize formRegionSize);
        bool IsDisplayedForItem(object outlookItem, OlFormRegionMode formRegionMode, OlFormRegionSize formRegionSize);
    }

    public class FormRegionBase : UserControl, IFormRegion
    {
        protected FormRegionBase(Factory factory, FormRegion formRegion)
        {
            if (factory == null)
                throw new ArgumentNullException("factory");
            OutlookFormRegion = formRegion;
            StandInFormRegion r = formRegion as StandInFormRegion;
            if (r != null)
                OutlookItem = r.Item;
        }

        public object OutlookItem { get; private set; }
        public FormRegion OutlookFormRegion { get; private set; }

        public event EventHandler FormRegionShowing;
        public event EventHandler FormRegionClosed;

        internal void RaiseShowing()
        {
            if (FormRegionShowing != null)
                FormRegionShowing(this, EventArgs.Empty);
        }

        internal void RaiseClosed()
        {
            if (FormRegionClosed != null)
                FormRegionClosed(this, EventArgs.Empty);
        }
    }

    public class FormRegionCollectionBase : ReadOnlyCollection<IFormRegion>
    {
        public FormRegionCollectionBase(IList<IFormRegion> list) : base(list)
        {
        }
    }
}
