namespace SolraTor.Properties
{
    internal class Resources
    {
        static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new System.Resources.ResourceManager("SolraTor.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        // A blank 16x16 bitmap is returned unless the resx has an image of this name.
        internal static System.Drawing.Bitmap SydeTecIconSmall
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("SydeTecIconSmall") ?? new System.Drawing.Bitmap(16, 16); }
        }
    }
}
