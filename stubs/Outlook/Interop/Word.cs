// Stand-in for the Word object model (Microsoft.Office.Interop.Word): the document Outlook's editor gives.
namespace Microsoft.Office.Interop.Word
{
    public interface Document
    {
        Paragraphs Paragraphs { get; }
    }

    public interface Paragraphs
    {
        int SpaceBeforeAuto { get; set; }
        int SpaceAfterAuto { get; set; }
        float SpaceBefore { get; set; }
        float SpaceAfter { get; set; }
    }
}
