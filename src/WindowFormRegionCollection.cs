/*
 * Gives typed access to the form regions of the add-in and of single Outlook windows.
 * ThisFormRegionCollection asks Globals.ThisAddIn.GetFormRegions for the regions of an explorer or
 * inspector and casts the result to WindowFormRegionCollection. WindowFormRegionCollection then
 * finds a region by its exact runtime type.
 */
namespace SolraTor
{
    using Office = Microsoft.Office.Core;
    using Outlook = Microsoft.Office.Interop.Outlook;
    using Microsoft.VisualStudio.Tools.Applications.Runtime;
    using Microsoft.Office.Tools.Outlook;
    
    
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class WindowFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase
    {
        public WindowFormRegionCollection(System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list) :
                base(list)
        {
        }

        /// <summary>
        /// Scans the regions in order and returns the first whose runtime type is exactly
        /// MailViewRegion, so a derived type does not match. It returns null when the window has
        /// none.
        /// </summary>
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
        
        /// <summary>
        /// Uses the same exact-type search as MailViewRegion, this time for InviteRegion2, and
        /// returns null when none is found.
        /// </summary>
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

    /// <summary>
    /// Gives the form regions open in a given Outlook inspector or explorer window.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class ThisFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase
    {
        public ThisFormRegionCollection(System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list) :
                base(list)
        {
        }

        /// <summary>
        /// The result of GetFormRegions is cast directly to WindowFormRegionCollection, so it must
        /// have been created as that type.
        /// </summary>
        internal WindowFormRegionCollection this[Outlook.Explorer explorer]
        {
            get
            {
                return ((WindowFormRegionCollection)(Globals.ThisAddIn.GetFormRegions(explorer, typeof(WindowFormRegionCollection))));
            }
        }

        internal WindowFormRegionCollection this[Outlook.Inspector inspector]
        {
            get
            {
                return ((WindowFormRegionCollection)(Globals.ThisAddIn.GetFormRegions(inspector, typeof(WindowFormRegionCollection))));
            }
        }
    }
}
