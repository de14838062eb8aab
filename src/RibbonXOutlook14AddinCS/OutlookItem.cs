using System;

namespace RibbonXOutlook14AddinCS
{
    /// <summary>
    /// Reads the members that every kind of Outlook item has, whatever its type.
    /// </summary>
    public class OutlookItem
    {
        private readonly dynamic item;

        public OutlookItem(object item)
        {
            this.item = item;
        }

        public string Subject
        {
            get { return item.Subject; }
        }

        public DateTime LastModificationTime
        {
            get { return item.LastModificationTime; }
        }
    }
}
