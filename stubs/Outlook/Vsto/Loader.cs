// Stand-in for the VSTO loader of Office: loads an Outlook add-in, runs its startup, ribbon callbacks and form regions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;

namespace OutlookStandIn.Vsto
{
    public sealed class AddInLoader
    {
        private static readonly string[] InspectorTabs = { "TabReadMessage", "TabNewMailMessage" };
        private readonly List<RibbonEntry> entries = new List<RibbonEntry>();
        private readonly List<IFormRegionFactory> factories = new List<IFormRegionFactory>();
        private readonly Dictionary<Inspector, RegionWindow> windows = new Dictionary<Inspector, RegionWindow>();
        private readonly HashSet<string> invalidated = new HashSet<string>();
        private readonly Control ui = new Control();

        private AddInLoader(OutlookApplication app)
        {
            Application = app;
            GC.KeepAlive(ui.Handle);
        }

        public OutlookApplication Application { get; private set; }
        public OutlookAddInBase AddIn { get; private set; }
        public IRibbonExtensibility Ribbon { get; private set; }
        public string RibbonXml { get; private set; }

        public IList<IFormRegionFactory> FormRegionFactories
        {
            get { return factories.AsReadOnly(); }
        }

        public static AddInLoader Load(string path, OutlookApplication app)
        {
            return Load(Assembly.LoadFrom(Path.GetFullPath(path)), app);
        }

        // Call on the UI thread: form-region windows are created there.
        public static AddInLoader Load(Assembly addIn, OutlookApplication app)
        {
            var loader = new AddInLoader(app);
            Type type = addIn.GetTypes().FirstOrDefault(t => typeof(OutlookAddInBase).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null)
                throw new ArgumentException(addIn.GetName().Name + " holds no OutlookAddInBase subclass");
            var factory = new Factory();
            loader.AddIn = (OutlookAddInBase)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new object[] { factory, new HostServices(app) }, null);
            loader.AddIn.Initialize();
            loader.AddIn.InitializeDataBindings();
            loader.AddIn.FinishInitialization();
            loader.LoadRibbon();
            // Only classes with a FormRegionName attribute and a message class starting with
            // IPM.Note get a factory, so regions for other item types never load here.
            foreach (Type t in addIn.GetTypes())
                if (typeof(IFormRegionFactory).IsAssignableFrom(t) && !t.IsAbstract
                    && t.IsDefined(typeof(FormRegionNameAttribute), false)
                    && t.GetCustomAttributes(typeof(FormRegionMessageClassAttribute), false).Cast<FormRegionMessageClassAttribute>().Any(a => a.MessageClass.StartsWith("IPM.Note")))
                    loader.factories.Add((IFormRegionFactory)Activator.CreateInstance(t));
            app.Inspectors.NewInspector += loader.OnNewInspector;
            return loader;
        }

        public void Shutdown()
        {
            Application.Inspectors.NewInspector -= OnNewInspector;
            List<Inspector> open;
            lock (windows)
                open = windows.Keys.ToList();
            foreach (Inspector i in open)
                CloseRegions(i);
            AddIn.OnShutdown();
        }

        // Ribbon
        private void LoadRibbon()
        {
            Ribbon = AddIn.CreateRibbonExtensibilityObject();
            if (Ribbon == null)
                return;
            // Only the explorer ribbon ID is requested, and the returned XML also supplies the
            // inspector tabs, whereas Office calls GetCustomUI once for each ribbon type, such as
            // the mail read and compose inspectors, each with its own ID.
            RibbonXml = Ribbon.GetCustomUI("Microsoft.Outlook.Explorer");
            if (string.IsNullOrEmpty(RibbonXml))
                return;
            XElement root = XDocument.Parse(RibbonXml).Root;
            foreach (XElement e in root.Descendants().Where(x => x.Attribute("id") != null))
                entries.Add(new RibbonEntry(e));
            string onLoad = (string)root.Attribute("onLoad");
            if (onLoad != null)
                Call(onLoad, typeof(IRibbonUI), new RibbonUI(this));
        }

        /// <summary>
        /// Invalidation is only recorded here, with "*" standing for Invalidate; no callback is
        /// re-run because of it, and the caller decides what to query again.
        /// </summary>
        public IList<string> TakeInvalidated()
        {
            lock (invalidated)
            {
                var list = invalidated.ToList();
                invalidated.Clear();
                return list;
            }
        }

        public IList<RibbonControlState> GetControls(Inspector inspector = null)
        {
            return entries.Select(e => State(e, inspector)).ToList();
        }

        public RibbonControlState GetControl(string id, Inspector inspector = null)
        {
            return State(Entry(id), inspector);
        }

        public object GetImage(string id, Inspector inspector = null)
        {
            RibbonEntry e = Entry(id);
            string cb = e.Attr("getImage");
            return cb == null ? e.Attr("imageMso") ?? e.Attr("image") : Call(cb, Control(e, inspector));
        }

        // Calls onAction as Office does when the control is clicked; toggle buttons get the new pressed state.
        public void Click(string id, Inspector inspector = null)
        {
            RibbonEntry e = Entry(id);
            RibbonControl c = Control(e, inspector);
            RibbonControlState s = State(e, inspector);
            if (c.Context == null || !s.Visible || !s.Enabled)
                throw new InvalidOperationException(id + " cannot be clicked: " + (c.Context == null ? s.Error : s.Visible ? "disabled" : "hidden"));
            string cb = e.Attr("onAction");
            if (cb == null)
                throw new InvalidOperationException(id + " has no onAction");
            if (e.Kind == "toggleButton" || e.Kind == "checkBox")
                Call(cb, c, !(s.Pressed ?? false));
            else
                Call(cb, c);
        }

        private RibbonEntry Entry(string id)
        {
            RibbonEntry e = entries.FirstOrDefault(x => x.Id == id);
            if (e == null)
                throw new ArgumentException("no ribbon control " + id);
            return e;
        }

        /// <summary>
        /// Every query runs the get callbacks again, whereas Office keeps their results until the
        /// control or the whole ribbon is invalidated.
        /// </summary>
        private RibbonControlState State(RibbonEntry e, Inspector inspector)
        {
            var s = new RibbonControlState { Id = e.Id, Kind = e.Kind, Window = e.Window, Label = e.Attr("label") ?? "", Visible = true, Enabled = true };
            RibbonControl c = Control(e, inspector);
            if (c.Context == null)
            {
                s.Error = "no " + e.Window + " open";
                return s;
            }
            try
            {
                if (e.Attr("getLabel") != null)
                    s.Label = (string)Call(e.Attr("getLabel"), c);
                for (RibbonEntry x = e; x != null; x = Parent(x))
                {
                    RibbonControl xc = x == e ? c : Control(x, inspector);
                    s.Visible &= Flag(x, "visible", "getVisible", xc);
                    s.Enabled &= Flag(x, "enabled", "getEnabled", xc);
                }
                if (e.Attr("getPressed") != null)
                    s.Pressed = (bool)Call(e.Attr("getPressed"), c);
                else if (e.Kind == "toggleButton" || e.Kind == "checkBox")
                    s.Pressed = e.Attr("pressed") == "true";
            }
            catch (System.Exception ex)
            {
                s.Error = ex.GetType().Name + ": " + ex.Message;
            }
            return s;
        }

        private RibbonEntry Parent(RibbonEntry e)
        {
            XElement p = e.Element.Ancestors().FirstOrDefault(a => a.Attribute("id") != null);
            return p == null ? null : entries.First(x => x.Element == p);
        }

        private bool Flag(RibbonEntry e, string attr, string getter, RibbonControl c)
        {
            if (e.Attr(getter) != null)
                return (bool)Call(e.Attr(getter), c);
            return e.Attr(attr) != "false";
        }

        private RibbonControl Control(RibbonEntry e, Inspector inspector)
        {
            Explorer exp = Application.ActiveExplorer();
            object context;
            if (e.Window == "inspector")
                context = inspector ?? FindInspector(e.Compose);
            else if (e.Window == "selection")
                context = exp == null ? null : exp.Selection;
            else
                context = exp;
            return new RibbonControl(e.Id, context);
        }

        private Inspector FindInspector(bool compose)
        {
            return Application.OpenInspectors.LastOrDefault(i => IsCompose(i.CurrentItem) == compose);
        }

        private object Call(string name, RibbonControl control, params object[] extra)
        {
            var types = new List<Type> { typeof(IRibbonControl) };
            types.AddRange(extra.Select(x => x.GetType()));
            var args = new List<object> { control };
            args.AddRange(extra);
            return Call(name, types.ToArray(), args.ToArray());
        }

        private object Call(string name, Type type, object arg)
        {
            return Call(name, new[] { type }, new[] { arg });
        }

        private object Call(string name, Type[] types, object[] args)
        {
            MethodInfo m = Ribbon.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public, null, types, null);
            if (m == null)
                throw new MissingMethodException(Ribbon.GetType().Name + "." + name + "(" + string.Join(", ", types.Select(t => t.Name)) + ")");
            try
            {
                return m.Invoke(Ribbon, args);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        // Form regions
        private static bool IsCompose(object item)
        {
            var mail = item as MailItem;
            return mail != null && !((StandInMailItem)mail).Sent;
        }

        private void OnNewInspector(Inspector inspector)
        {
            if (ui.InvokeRequired)
            {
                ui.Invoke((Action)(() => OnNewInspector(inspector)));
                return;
            }
            object item = inspector.CurrentItem;
            if (!(item is MailItem))
                return;
            bool compose = IsCompose(item);
            OlFormRegionMode mode = compose ? OlFormRegionMode.olFormRegionCompose : OlFormRegionMode.olFormRegionRead;
            RegionWindow window = null;
            // Regions go into a separate window per inspector rather than inside the inspector's
            // form, only the adjoining size is asked for, and ShowReadingPane is never read, so no
            // region appears in the reading pane as it can in Outlook.
            foreach (IFormRegionFactory f in factories)
            {
                if (!compose && !f.Manifest.ShowInspectorRead)
                    continue;
                if (!f.IsDisplayedForItem(item, mode, OlFormRegionSize.olFormRegionTypeAdjoining))
                    continue;
                if (window == null)
                    window = new RegionWindow(((MailItem)item).Subject);
                var fr = new StandInFormRegion(inspector, item, f.Manifest.FormRegionName);
                var region = (FormRegionBase)f.CreateFormRegion(fr);
                window.Add(fr, region);
                AddIn.AddFormRegion(inspector, region);
                // FormRegionShowing is raised once, right after creation; closing the inspector
                // later raises FormRegionClosed through CloseRegions.
                region.RaiseShowing();
            }
            if (window == null)
                return;
            lock (windows)
                windows[inspector] = window;
            ((InspectorEvents_10_Event)inspector).Close += () => CloseRegions(inspector);
            window.Show();
        }

        private void CloseRegions(Inspector inspector)
        {
            if (ui.InvokeRequired)
            {
                ui.Invoke((Action)(() => CloseRegions(inspector)));
                return;
            }
            RegionWindow window;
            lock (windows)
            {
                if (!windows.TryGetValue(inspector, out window))
                    return;
                windows.Remove(inspector);
            }
            foreach (FormRegionBase region in AddIn.RemoveFormRegions(inspector))
                region.RaiseClosed();
            window.Close();
            window.Dispose();
        }

        internal void Invalidated(string id)
        {
            lock (invalidated)
                invalidated.Add(id);
        }

        private sealed class RibbonEntry
        {
            public RibbonEntry(XElement e)
            {
                Element = e;
                Id = (string)e.Attribute("id");
                Kind = e.Name.LocalName;
                XElement tab = e.AncestorsAndSelf().FirstOrDefault(a => a.Name.LocalName == "tab");
                string tabId = tab == null ? null : (string)tab.Attribute("idMso");
                if (e.Ancestors().Any(a => a.Name.LocalName == "contextMenus"))
                    Window = "selection";
                else if (InspectorTabs.Contains(tabId))
                    Window = "inspector";
                else
                    Window = "explorer";
                Compose = tabId == "TabNewMailMessage";
            }

            public XElement Element { get; private set; }
            public string Id { get; private set; }
            public string Kind { get; private set; }
            public string Window { get; private set; }
            public bool Compose { get; private set; }

            public string Attr(string name)
            {
                return (string)Element.Attribute(name);
            }
        }

        private sealed class RegionWindow : Form
        {
            public RegionWindow(string subject)
            {
                Text = subject + " - Message";
                AutoScroll = true;
                Width = 700;
                Height = 300;
            }

            public void Add(StandInFormRegion fr, FormRegionBase region)
            {
                var frame = new Panel { Dock = DockStyle.Top, AutoSize = true, Name = fr.Name };
                region.Dock = DockStyle.Top;
                frame.Controls.Add(region);
                Controls.Add(frame);
                frame.BringToFront();
                fr.Frame = frame;
                frame.Visible = fr.Visible;
            }
        }

        private sealed class HostServices : IServiceProvider
        {
            private readonly OutlookApplication app;

            public HostServices(OutlookApplication app)
            {
                this.app = app;
            }

            public object GetService(Type serviceType)
            {
                return serviceType.IsInstanceOfType(app) ? app : null;
            }
        }
    }

    public sealed class RibbonControlState
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Window { get; set; }
        public string Label { get; set; }
        public bool Visible { get; set; }
        public bool Enabled { get; set; }
        public bool? Pressed { get; set; }
        public string Error { get; set; }

        public override string ToString()
        {
            string s = Id + " " + Kind + " \"" + Label + "\" [" + Window + "]";
            if (Error != null)
                return s + " " + Error;
            return s + (Visible ? " visible" : " hidden") + (Enabled ? " enabled" : " disabled")
                + (Pressed == null ? "" : Pressed.Value ? " pressed" : " not-pressed");
        }
    }

    public sealed class RibbonControl : IRibbonControl
    {
        internal RibbonControl(string id, object context)
        {
            Id = id;
            Context = context;
        }

        public string Id { get; private set; }
        public object Context { get; private set; }
    }

    public sealed class RibbonUI : IRibbonUI
    {
        private readonly AddInLoader loader;

        internal RibbonUI(AddInLoader loader)
        {
            this.loader = loader;
        }

        public void Invalidate()
        {
            loader.Invalidated("*");
        }

        public void InvalidateControl(string ControlID)
        {
            loader.Invalidated(ControlID);
        }
    }

    public sealed class StandInFormRegion : FormRegion
    {
        private bool visible = true;

        internal StandInFormRegion(Inspector inspector, object item, string name)
        {
            Inspector = inspector;
            Item = item;
            Name = name;
        }

        public Inspector Inspector { get; private set; }
        public object Item { get; private set; }
        public string Name { get; private set; }
        internal Control Frame { get; set; }

        public bool Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                if (Frame != null)
                    Frame.Visible = value;
            }
        }
    }
}
