// Stand-in for QuestPDF.Helpers, written from CyroTec's callers, not from QuestPDF: only the
// page size the app uses.
namespace QuestPDF.Helpers
{
    public class PageSize
    {
        public float Width { get; }
        public float Height { get; }
        public PageSize(float width, float height) { Width = width; Height = height; }
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.4f, 842f);
    }
}
