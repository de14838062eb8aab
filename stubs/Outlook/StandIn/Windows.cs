// Stand-in for Outlook's windows: the explorer with its selection and table views, inspectors, and Word's editor.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Office.Interop.Outlook;
using Word = Microsoft.Office.Interop.Word;

namespace OutlookStandIn
{
    public class StandInExplorer : Explorer
    {
        readonly OutlookApplication app;
        readonly StandInSelection selection = new StandInSelection();
        StandInFolder current;
        internal StandInTableView applied;

        internal StandInExplorer(OutlookApplication app)
        {
            this.app = app;
        }

        public Application Application => app;
        public NameSpace Session => app.session;
        public Selection Selection => selection;
        /// <summary>
        /// No code in this stub adds to this list, so it stays empty, while Outlook's lists the
        /// attachments the user has selected; the inspector's list works the same way.
        /// </summary>
        public AttachmentSelection AttachmentSelection { get; } = new StandInAttachmentSelection();
        public dynamic CurrentView => applied != null && applied.folder == CurrentFolder ? applied : CurrentFolder.CurrentView;

        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;

        public MAPIFolder CurrentFolder
        {
            get => current ?? (current = app.session.DefaultStore.Default(OlDefaultFolders.olFolderInbox));
            set
            {
                current = (StandInFolder)value;
                Select();
            }
        }

        public void Select(params object[] items)
        {
            selection.Set(items);
            if (items.Length > 0 && items[0] is StandInMailItem m && m.folder != null)
                current = m.folder;
            SelectionChange?.Invoke();
        }

        public void AddToSelection(object Item)
        {
            if (!IsItemSelectableInView(Item))
                throw new COMException("The item is not in the current view.");
            selection.Put(Item);
            SelectionChange?.Invoke();
        }

        public void ClearSelection() => Select();

        public bool IsItemSelectableInView(object Item) => Item is StandInMailItem m && m.folder == CurrentFolder;
    }

    public class StandInSelection : StandInList<object>, Selection
    {
        public object this[object Index] => At(Index);

        internal void Set(object[] items)
        {
            lock (list)
            {
                list.Clear();
                list.AddRange(items);
            }
        }
    }

    public class StandInAttachmentSelection : StandInList<Attachment>, AttachmentSelection
    {
    }

    public class StandInInspectors : StandInList<StandInInspector>, Inspectors
    {
        public Inspector this[object Index] => At(Index);

        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        internal void Raise(StandInInspector i) => NewInspector?.Invoke(i);
    }

    public class StandInInspector : Inspector
    {
        readonly OutlookApplication app;
        readonly StandInMailItem item;
        InspectorEvents_10_CloseEventHandler closed;
        StandInDocument document;

        internal StandInInspector(OutlookApplication app, StandInMailItem item)
        {
            this.app = app;
            this.item = item;
        }

        public bool IsOpen { get; internal set; }
        public object CurrentItem => item;
        public AttachmentSelection AttachmentSelection { get; } = new StandInAttachmentSelection();
        public OlEditorType EditorType => OlEditorType.olEditorWord;
        public dynamic WordEditor => document ?? (document = new StandInDocument(item));
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; } = 800;
        public int Height { get; set; } = 600;

        event InspectorEvents_10_CloseEventHandler InspectorEvents_10_Event.Close
        {
            add { closed += value; }
            remove { closed -= value; }
        }

        public void Close(OlInspectorClose SaveMode) => item.Close(SaveMode);

        internal void Shut()
        {
            item.inspector = null;
            if (!IsOpen)
                return;
            IsOpen = false;
            app.Closed(this);
            closed?.Invoke();
        }
    }

    public class StandInDocument : Word.Document
    {
        internal StandInDocument(StandInMailItem item)
        {
            Paragraphs = new StandInParagraphs(item);
        }

        public Word.Paragraphs Paragraphs { get; }
    }

    public class StandInParagraphs : Word.Paragraphs
    {
        readonly StandInMailItem item;
        int beforeAuto, afterAuto;
        float before, after;

        internal StandInParagraphs(StandInMailItem item)
        {
            this.item = item;
        }

        public int SpaceBeforeAuto
        {
            get => beforeAuto;
            set
            {
                beforeAuto = value;
                Apply();
            }
        }

        public int SpaceAfterAuto
        {
            get => afterAuto;
            set
            {
                afterAuto = value;
                Apply();
            }
        }

        public float SpaceBefore
        {
            get => before;
            set
            {
                before = value;
                Apply();
            }
        }

        public float SpaceAfter
        {
            get => after;
            set
            {
                after = value;
                Apply();
            }
        }

        /// <summary>
        /// A plain or RTF body is left unchanged and the values are only stored, while Word formats
        /// the paragraphs whatever the mail format is.
        /// </summary>
        void Apply()
        {
            if (item.BodyFormat != OlBodyFormat.olFormatHTML)
                return;
            string css = "<style id=\"para\">p{margin-top:" + (beforeAuto != 0 ? "auto" : before + "pt") + ";margin-bottom:"
                + (afterAuto != 0 ? "auto" : after + "pt") + "}</style>";
            string html = Regex.Replace(item.HTMLBody, "<style id=\"para\">.*?</style>", "", RegexOptions.Singleline);
            var at = Regex.Match(html, "<head[^>]*>", RegexOptions.IgnoreCase);
            at = at.Success ? at : Regex.Match(html, "<html[^>]*>", RegexOptions.IgnoreCase);
            item.HTMLBody = at.Success ? html.Insert(at.Index + at.Length, css) : css + html;
        }
    }

    public class StandInViews : StandInList<View>, Views
    {
        internal StandInViews(View view)
        {
            Put(view);
        }
    }

    public class StandInTableView : TableView
    {
        internal const string DefaultXml = "<?xml version=\"1.0\"?>\r\n<view type=\"table\">\r\n\t<viewname>Compact</viewname>\r\n"
            + "\t<column>\r\n\t\t<heading>From</heading>\r\n\t\t<prop>urn:schemas:httpmail:fromname</prop>\r\n\t\t<type>string</type>\r\n\t\t<width>40</width>\r\n\t</column>\r\n"
            + "\t<column>\r\n\t\t<heading>Subject</heading>\r\n\t\t<prop>urn:schemas:httpmail:subject</prop>\r\n\t\t<type>string</type>\r\n\t\t<width>80</width>\r\n\t</column>\r\n"
            + "\t<column>\r\n\t\t<heading>Received</heading>\r\n\t\t<prop>urn:schemas:httpmail:datereceived</prop>\r\n\t\t<type>datetime</type>\r\n\t\t<width>30</width>\r\n\t</column>\r\n"
            + "\t<orderby>\r\n\t\t<order>\r\n\t\t\t<heading>Received</heading>\r\n\t\t\t<prop>urn:schemas:httpmail:datereceived</prop>\r\n"
            + "\t\t\t<type>datetime</type>\r\n\t\t\t<sort>desc</sort>\r\n\t\t</order>\r\n\t</orderby>\r\n</view>\r\n";
        internal readonly StandInFolder folder;

        internal StandInTableView(StandInFolder folder)
        {
            this.folder = folder;
            XML = folder.ViewXml;
        }

        public string XML { get; set; }
        /// <summary>
        /// Name can only be read here and comes from the viewname element, while Outlook lets code
        /// rename a view.
        /// </summary>
        public string Name => (string)XDocument.Parse(XML).Root.Element("viewname");
        public OlViewType ViewType => OlViewType.olTableView;
        public int MaxLinesInMultiLineView { get; set; } = 3;
        public OlMultiLine MultiLine { get; set; }
        public int MultiLineWidth { get; set; } = 98;
        public ViewFields ViewFields => new StandInViewFields(this);

        public void Save() => folder.ViewXml = XML;

        public void Apply() => folder.session.app.explorer.applied = this;

        internal XElement Column(XDocument doc, string prop) => doc.Root.Elements("column")
            .FirstOrDefault(c => string.Equals((string)c.Element("prop"), prop, StringComparison.OrdinalIgnoreCase));

        internal T Edit<T>(Func<XDocument, T> change)
        {
            var doc = XDocument.Parse(XML);
            T result = change(doc);
            XML = (doc.Declaration == null ? "" : doc.Declaration + "\r\n") + doc;
            return result;
        }
    }

    public class StandInViewFields : ViewFields
    {
        readonly StandInTableView view;

        internal StandInViewFields(StandInTableView view)
        {
            this.view = view;
        }

        public ViewField this[object Index]
        {
            get
            {
                var doc = XDocument.Parse(view.XML);
                var c = Index is string s ? view.Column(doc, s) : doc.Root.Elements("column").ElementAtOrDefault(Convert.ToInt32(Index) - 1);
                return c != null ? new StandInViewField(view, (string)c.Element("prop")) : throw new COMException("The field is not in the view.");
            }
        }

        public ViewField Add(string PropertyName) => view.Edit(doc =>
        {
            if (view.Column(doc, PropertyName) != null)
                throw new COMException("The field is already in the view.");
            var c = new XElement("column", new XElement("heading", PropertyName.Substring(PropertyName.LastIndexOfAny(new[] { '#', '/', ':' }) + 1)),
                new XElement("prop", PropertyName), new XElement("width", 10));
            var order = doc.Root.Element("orderby");
            if (order != null)
                order.AddBeforeSelf(c);
            else
                doc.Root.Add(c);
            return new StandInViewField(view, PropertyName);
        });
    }

    public class StandInViewField : ViewField
    {
        internal StandInViewField(StandInTableView view, string prop)
        {
            ColumnFormat = new StandInColumnFormat(view, prop);
        }

        public ColumnFormat ColumnFormat { get; }
    }

    public class StandInColumnFormat : ColumnFormat
    {
        readonly StandInTableView view;
        readonly string prop;

        internal StandInColumnFormat(StandInTableView view, string prop)
        {
            this.view = view;
            this.prop = prop;
        }

        public int Width
        {
            get => (int?)view.Column(XDocument.Parse(view.XML), prop)?.Element("width") ?? 0;
            set => view.Edit(doc =>
            {
                view.Column(doc, prop)?.SetElementValue("width", value);
                return value;
            });
        }
    }
}
