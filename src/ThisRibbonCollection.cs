/*
 * Gives typed access to the add-in's ribbons. This can be the whole set, or through the indexers
 * the set that belongs to one Outlook inspector or explorer window, looked up by the base class's
 * GetRibbonContextCollection.
 */
namespace SolraTor
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "10.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class ThisRibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase
    {
        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory) :
                base(factory)
        {
        }

        /// <summary>
        /// Returns the ribbons of one inspector window, typed as this collection.
        /// </summary>
        internal ThisRibbonCollection this[Microsoft.Office.Interop.Outlook.Inspector inspector]
        {
            get
            {
                return this.GetRibbonContextCollection<ThisRibbonCollection>(inspector);
            }
        }
        
        internal ThisRibbonCollection this[Microsoft.Office.Interop.Outlook.Explorer explorer]
        {
            get
            {
                return this.GetRibbonContextCollection<ThisRibbonCollection>(explorer);
            }
        }
    }
}
