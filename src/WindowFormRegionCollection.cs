namespace SolraTor
{
    using Office = Microsoft.Office.Core;
    using Outlook = Microsoft.Office.Interop.Outlook;
    using Microsoft.VisualStudio.Tools.Applications.Runtime;
    using Microsoft.Office.Tools.Outlook;
    
    
    /// <summary>
    /// Typed access to the form regions open in one window. Each property returns the first region
    /// of exactly that type, or null if none is shown.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class WindowFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase
    {
        internal MailViewRegion MailViewRegion
        {
            get
            {
                foreach (Microsoft.Office.Tools.Outlook.IFormRegion formRegion in this)
                {
                    if (formRegion.GetType() == typeof(MailViewRegion))
                        return ((MailViewRegion)(formRegion));
                }
                return null;
            }
        }
        
        internal InviteRegion2 InviteRegion2
        {
            get
            {
                foreach (Microsoft.Office.Tools.Outlook.IFormRegion formRegion in this)
                {
                    if (formRegion.GetType() == typeof(InviteRegion2))
                        return ((InviteRegion2)(formRegion));
                }
                return null;
            }
        }
    }
}
