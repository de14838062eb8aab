// The start's command interpreter: runs the Outlook stand-in and the loaded add-in on a WinForms UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using OutlookStandIn;
using OutlookStandIn.Vsto;
using Exception = System.Exception;

namespace OutlookHost
{
    public sealed class Host : IDisposable
    {
        private const string HeaderNames = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/";
        private readonly object runLock = new object();
        private readonly StringBuilder output = new StringBuilder();
        private readonly Thread uiThread;
        private readonly string drop;
        private Control ui;
        private int pending, newMail;
        private bool sendCancelled;

        // One host per process: the add-in keeps its state in statics. Pass addIn to load another add-in assembly.
        public Host(string profile, string drop, string addIn = null)
        {
            this.drop = drop;
            var ready = new ManualResetEvent(false);
            uiThread = new Thread(() =>
            {
                System.Windows.Forms.Application.ThreadException += (s, e) => Echo("error: " + Describe(e.Exception));
                ui = new Control();
                GC.KeepAlive(ui.Handle);
                // Outlook's message loop also runs the work queued on the thread's WPF dispatcher; Mono's
                // dispatcher runs it only inside a frame, so a timer pushes one that ends once the queue is done.
                var pump = new System.Windows.Forms.Timer { Interval = 50 };
                pump.Tick += (s, e) =>
                {
                    var frame = new DispatcherFrame();
                    Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                    Dispatcher.PushFrame(frame);
                };
                pump.Start();
                ready.Set();
                System.Windows.Forms.Application.Run();
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.IsBackground = true;
            uiThread.Start();
            ready.WaitOne();
            Exception error = null;
            Startup = Post(ui, () =>
            {
                try
                {
                    return Start(profile, addIn);
                }
                catch (Exception e)
                {
                    error = e;
                    throw;
                }
            });
            if (error != null)
            {
                Dispose();
                throw new InvalidOperationException(Startup.Trim(), error);
            }
        }

        public string Startup { get; private set; }
        public bool Quit { get; private set; }
        public OutlookApplication App { get; private set; }
        public AddInLoader Loader { get; private set; }

        public string Run(string command)
        {
            lock (runLock)
            {
                List<string> args = Split(command);
                if (args.Count == 0 || args[0].StartsWith("#"))
                    return TakeOutput();
                if (Quit)
                    return "error: the host has quit\n";
                string verb = args[0].ToLowerInvariant();
                string rest = string.Join(" ", args.Skip(1));
                try
                {
                    switch (verb)
                    {
                        case "wait":
                            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture)));
                            Echo("waited " + args[1] + " s");
                            return TakeOutput();
                        case "dialogs":
                            Echo(Dialogs());
                            return TakeOutput();
                        case "press":
                            return Press(rest);
                        case "set":
                            return Set(args[1], string.Join(" ", args.Skip(2)));
                        case "quit":
                            return Stop() + "quit\n";
                        default:
                            return Post(ui, () => Execute(verb, args));
                    }
                }
                catch (Exception e)
                {
                    Echo("error: " + Describe(e));
                    return TakeOutput();
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private string Stop()
        {
            if (Quit)
                return "";
            Quit = true;
            string s = Loader == null ? "" : Post(ui, () =>
            {
                App.Quit();
                Loader.Shutdown();
                lock (seen)
                    foreach (Form f in seen)
                        f.Dispose();
                return "add-in shut down";
            });
            ui.BeginInvoke((Action)(() => System.Windows.Forms.Application.ExitThread()));
            uiThread.Join(5000);
            return s;
        }

        private string Start(string profile, string addIn)
        {
            App = OutlookApplication.Start(profile, drop);
            Loader = addIn == null ? AddInLoader.Load(Assembly.Load("SolraTor"), App) : AddInLoader.Load(addIn, App);
            ((ApplicationEvents_11_Event)App).NewMailEx += OnNewMail;
            ((ApplicationEvents_11_Event)App).ItemSend += (object item, ref bool cancel) => sendCancelled = cancel;
            return "started: " + string.Join(", ", App.Session.Accounts.Cast<Account>().Select(a => a.SmtpAddress))
                + "; add-in " + Loader.AddIn.GetType().FullName + ", " + Loader.GetControls().Count + " ribbon controls, "
                + string.Join(", ", Loader.FormRegionFactories.Select(f => f.Manifest.FormRegionName)) + " form regions";
        }

        private void OnNewMail(string ids)
        {
            foreach (string id in ids.Split(','))
            {
                newMail++;
                MailItem m = App.Session.GetItemFromID(id);
                Echo("new mail: \"" + m.Subject + "\" from " + m.SenderEmailAddress + " in " + ((MAPIFolder)m.Parent).FolderPath);
            }
        }

        // Runs on the UI thread.
        private string Execute(string verb, List<string> args)
        {
            switch (verb)
            {
                case "receive":
                    newMail = 0;
                    App.Session.SendAndReceive(false);
                    return "receive: " + newMail + " new";
                case "deliver":
                    string dir = Path.Combine(drop, args[1].ToLowerInvariant());
                    Directory.CreateDirectory(dir);
                    File.Copy(args[2], Path.Combine(dir, DateTime.UtcNow.Ticks + "-" + Path.GetFileName(args[2])));
                    return "delivered " + args[2] + " to " + args[1];
                case "select":
                    MAPIFolder folder = Folder(args[1]);
                    object[] items = args.Skip(2).Select(n => Item(folder, n)).ToArray();
                    App.ActiveExplorer().Select(items);
                    return "selected: " + string.Join("; ", items.Select(i => ((MailItem)i).Subject));
                case "click":
                    Loader.TakeInvalidated();
                    Loader.Click(args[1]);
                    IList<string> inv = Loader.TakeInvalidated();
                    return "clicked " + args[1] + (inv.Count == 0 ? "" : " (invalidated " + string.Join(", ", inv) + ")");
                case "ribbon":
                    return string.Join("\n", Loader.GetControls());
                case "open":
                    return Show((MailItem)Item(Folder(args[1]), args[2]), "opened");
                case "compose":
                    MailItem draft = App.CreateItem(OlItemType.olMailItem);
                    draft.SendUsingAccount = App.Session.Accounts.Cast<Account>().FirstOrDefault(a => Same(a.SmtpAddress, args[1]));
                    draft.To = args[2];
                    draft.Subject = args[3];
                    draft.Body = string.Join(" ", args.Skip(4));
                    return Show(draft, "composing");
                case "attach":
                    Attachments atts = Current().Attachments;
                    atts.Add(Path.GetFullPath(args[1]), Type.Missing, Type.Missing, Path.GetFileName(args[1]));
                    return "attached " + Path.GetFileName(args[1]) + " (" + atts.Count + " attachments)";
                case "send":
                    MailItem outgoing = Current();
                    sendCancelled = false;
                    outgoing.Send();
                    return sendCancelled ? "send cancelled" : "sent \"" + outgoing.Subject + "\"";
                case "close":
                    Inspector top = App.OpenInspectors.Last();
                    string subject = ((MailItem)top.CurrentItem).Subject;
                    top.Close(OlInspectorClose.olDiscard);
                    return "closed \"" + subject + "\"";
                case "dump":
                    var sb = new StringBuilder();
                    foreach (MAPIFolder f in args.Count > 1 ? new[] { Folder(args[1]) } : AllFolders().Where(x => x.Items.Count > 0))
                        Dump(f, sb);
                    return sb.ToString().TrimEnd();
                default:
                    throw new ArgumentException("unknown command " + verb + "\n" + Program.Usage);
            }
        }

        private string Show(MailItem item, string what)
        {
            item.Display();
            Inspector ins = App.OpenInspectors.LastOrDefault(i => i.CurrentItem == item);
            if (ins == null)
                return "open of \"" + item.Subject + "\" cancelled";
            var regions = Loader.AddIn.GetFormRegions(ins, typeof(FormRegionCollectionBase));
            return what + " \"" + item.Subject + "\"; form regions: " + (regions.Count == 0 ? "none" : string.Join(", ",
                regions.Cast<FormRegionBase>().Select(r => r.GetType().Name + (r.OutlookFormRegion.Visible ? "" : " (hidden)"))));
        }

        private MailItem Current()
        {
            Inspector ins = App.OpenInspectors.LastOrDefault();
            if (ins == null)
                throw new InvalidOperationException("no inspector open");
            return (MailItem)ins.CurrentItem;
        }

        private MAPIFolder Folder(string path)
        {
            string[] parts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            MAPIFolder f = App.Session.Folders.Cast<MAPIFolder>().FirstOrDefault(r => Same(r.Name, parts[0]));
            for (int i = 1; f != null && i < parts.Length; i++)
                f = f.Folders.Cast<MAPIFolder>().FirstOrDefault(c => Same(c.Name, parts[i]));
            if (f == null)
                throw new ArgumentException("no folder " + path);
            return f;
        }

        private static object Item(MAPIFolder folder, string n)
        {
            int i = int.Parse(n);
            if (i < 1 || i > folder.Items.Count)
                throw new ArgumentException("no item " + n + " in " + folder.FolderPath + " (" + folder.Items.Count + " items)");
            return folder.Items[i];
        }

        private IEnumerable<MAPIFolder> AllFolders()
        {
            var stack = new Stack<MAPIFolder>(App.Session.Folders.Cast<MAPIFolder>().Reverse());
            while (stack.Count > 0)
            {
                MAPIFolder f = stack.Pop();
                yield return f;
                foreach (MAPIFolder c in f.Folders.Cast<MAPIFolder>().Reverse())
                    stack.Push(c);
            }
        }

        private static void Dump(MAPIFolder f, StringBuilder sb)
        {
            int count = f.Items.Count;
            sb.AppendLine(f.FolderPath + " (" + count + " items)");
            for (int i = 1; i <= count; i++)
            {
                MailItem m = f.Items[i] as MailItem;
                if (m == null)
                    continue;
                string body = (m.Body ?? "").Replace("\r", " ").Replace("\n", " ");
                sb.AppendLine(" [" + i + "] " + m.Subject);
                sb.AppendLine("     from: " + m.SenderEmailAddress + "  to: " + m.To + "  categories: " + m.Categories);
                sb.AppendLine("     body: " + (body.Length > 100 ? body.Substring(0, 100) + "..." : body));
                if (m.Attachments.Count > 0)
                    sb.AppendLine("     attachments: " + string.Join(", ", m.Attachments.Cast<Attachment>().Select(a => a.DisplayName)));
                foreach (var p in ((StandInMailItem)m).Properties.ToList())
                {
                    string name = p.Key.StartsWith(HeaderNames, StringComparison.OrdinalIgnoreCase) ? p.Key.Substring(HeaderNames.Length) : "";
                    if (name.StartsWith("x-", StringComparison.OrdinalIgnoreCase))
                        sb.AppendLine("     " + name + ": " + p.Value);
                }
            }
        }

        // Every window seen: closed dialogs are left undisposed, and Mono's finalizers for them fail once the
        // graphics library has shut down at exit, so the host disposes them when it quits, as Outlook would.
        private static readonly HashSet<Form> seen = new HashSet<Form>();

        // Dialogs: read from this thread, changed on the dialog's own thread.
        private static List<Form> Forms()
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    List<Form> forms = System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();
                    lock (seen) seen.UnionWith(forms);
                    return forms;
                }
                catch (Exception) when (tries < 20)
                {
                    Thread.Sleep(10);
                }
            }
        }

        private static bool IsModal(Form f)
        {
            return f.Modal && f.Visible && f.DialogResult == DialogResult.None;
        }

        private static Form Topmost()
        {
            List<Form> forms = Forms();
            Form f = forms.LastOrDefault(IsModal) ?? forms.LastOrDefault();
            if (f == null)
                throw new InvalidOperationException("no dialog open");
            return f;
        }

        private static string Dialogs()
        {
            var sb = new StringBuilder();
            List<Form> forms = Forms();
            foreach (Form f in forms)
            {
                sb.AppendLine("[" + (forms.IndexOf(f) + 1) + "] \"" + f.Text + "\"" + (IsModal(f) ? " (modal)" : ""));
                FieldInfo msg = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                if (msg != null)
                    sb.AppendLine("    text: " + msg.GetValue(f));
                Describe(f, sb);
            }
            return forms.Count == 0 ? "no dialogs" : sb.ToString().TrimEnd();
        }

        private static void Describe(Control parent, StringBuilder sb)
        {
            foreach (Control c in parent.Controls.Cast<Control>().OrderBy(c => c.Top).ThenBy(c => c.Left))
            {
                if (!c.Visible)
                    continue;
                if (c is LinkLabel)
                    sb.AppendLine("    link: " + c.Text);
                else if (c is Label && c.Text.Length > 0)
                    sb.AppendLine("    label: " + c.Text);
                else if (c is Button)
                    sb.AppendLine("    button: " + c.Text.Replace("&", "") + (c.Enabled ? "" : " (disabled)"));
                else if (c is CheckBox || c is RadioButton)
                    sb.AppendLine("    " + c.Name + ": [" + ((c as CheckBox)?.Checked ?? ((RadioButton)c).Checked ? "x" : " ") + "] " + c.Text);
                else if (c is TextBoxBase || c is ComboBox || c is UpDownBase)
                    sb.AppendLine("    " + c.Name + ": " + (c is TextBox && ((TextBox)c).PasswordChar != '\0' ? "***" : c.Text));
                else if (c is ListBox)
                    sb.AppendLine("    " + c.Name + ": " + string.Join(" | ", ((ListBox)c).Items.Cast<object>()));
                else if (c is ListView)
                    foreach (ListViewItem i in ((ListView)c).Items)
                        sb.AppendLine("    " + c.Name + (i.Selected ? " *" : " -") + " " + string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text)));
                Describe(c, sb);
            }
        }

        private string Press(string text)
        {
            Form f = Topmost();
            Control b = All(f).FirstOrDefault(x => (x is Button || x is LinkLabel) && x.Visible && x.Enabled && Same(x.Text.Replace("&", ""), text));
            if (b == null)
                throw new ArgumentException("no button or link \"" + text + "\" in \"" + f.Text + "\"");
            string title = f.Text;
            return Post(f, () =>
            {
                if (b is LinkLabel)
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(b, new object[] { new LinkLabelLinkClickedEventArgs(((LinkLabel)b).Links[0]) });
                else
                    ((Button)b).PerformClick();
                return "pressed " + text + " in \"" + title + "\"";
            });
        }

        private string Set(string name, string value)
        {
            Form f = Topmost();
            Control c = All(f).FirstOrDefault(x => x.Name == name);
            if (c == null)
                throw new ArgumentException("no control " + name + " in \"" + f.Text + "\"");
            return Post(f, () =>
            {
                if (c is CheckBox)
                    ((CheckBox)c).Checked = bool.Parse(value);
                else if (c is RadioButton)
                    ((RadioButton)c).Checked = bool.Parse(value);
                else if (c is ListControl)
                {
                    var list = (ListControl)c;
                    int i = c is ComboBox ? ((ComboBox)c).FindStringExact(value) : ((ListBox)c).FindStringExact(value);
                    if (i >= 0)
                        list.SelectedIndex = i;
                    else if (c is ComboBox)
                        c.Text = value;
                    else
                        throw new ArgumentException("no item " + value + " in " + name);
                }
                else if (c is ListView)
                {
                    foreach (ListViewItem i in ((ListView)c).Items)
                        i.Selected = i.SubItems.Cast<ListViewItem.ListViewSubItem>().Any(x => x.Text == value);
                    if (((ListView)c).SelectedItems.Count == 0)
                        throw new ArgumentException("no item " + value + " in " + name);
                }
                else if (c is NumericUpDown)
                    ((NumericUpDown)c).Value = decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                else
                    c.Text = value;
                return "set " + name + " in \"" + f.Text + "\"";
            });
        }

        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in All(c))
                    yield return d;
            }
        }

        // Runs action on target's thread and waits until it finishes, or until a new modal dialog shows
        // (the action is then blocked in the dialog's loop; its result is echoed by a later command).
        private string Post(Control target, Func<string> action)
        {
            List<Form> before = Forms();
            bool done = false;
            Interlocked.Increment(ref pending);
            target.BeginInvoke((Action)(() =>
            {
                try
                {
                    Echo(action());
                }
                catch (Exception e)
                {
                    Echo("error: " + Describe(e));
                }
                Interlocked.Decrement(ref pending);
                done = true;
            }));
            DateTime end = DateTime.UtcNow.AddMinutes(2);
            for (;;)
            {
                Thread.Sleep(20);
                List<Form> now = Forms();
                if (now.Any(f => IsModal(f) && !before.Contains(f)))
                    break;
                if (done && (pending == 0 || now.Any(IsModal)))
                    break;
                if (DateTime.UtcNow > end)
                {
                    Echo("still running");
                    break;
                }
            }
            List<Form> after = Forms();
            foreach (Form f in after.Except(before))
                Echo("window opened: \"" + f.Text + "\"" + (IsModal(f) ? " (modal)" : ""));
            foreach (Form f in before.Except(after))
                Echo("window closed: \"" + f.Text + "\"");
            return TakeOutput();
        }

        private void Echo(string text)
        {
            lock (output)
                output.Append(text).Append('\n');
        }

        private string TakeOutput()
        {
            lock (output)
            {
                string s = output.ToString();
                output.Clear();
                return s;
            }
        }

        private static string Describe(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
                e = e.InnerException;
            return e.GetType().Name + ": " + e.Message;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static List<string> Split(string line)
        {
            var list = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in line ?? "")
            {
                if (ch == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (any)
                        list.Add(sb.ToString());
                    sb.Clear();
                    any = false;
                }
                else
                {
                    sb.Append(ch);
                    any = true;
                }
            }
            if (any)
                list.Add(sb.ToString());
            return list;
        }
    }
}
