// Stand-in for the Office core type library (office.dll): the ribbon and contact-card types the add-in uses.
namespace Microsoft.Office.Core
{
    public interface IRibbonControl
    {
        object Context { get; }
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface CommandBarButton
    {
        string Caption { get; }
    }

    public interface IMsoContactCard
    {
        string Address { get; }
        MsoContactCardAddressType AddressType { get; }
    }

    public enum MsoContactCardAddressType
    {
        msoContactCardAddressTypeOutlook = 1
    }
}
