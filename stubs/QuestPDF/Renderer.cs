// Stand-in for QuestPDF's document generation, written from CyroTec's callers, not from QuestPDF.
// Each Page(...) section flows its content over as many pages as it needs, breaking between the
// items of its columns and the rows of its tables, with header and footer on every page; page
// numbers count the whole document. The pages are written as a PDF through PdfSharpCore.
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using QuestPDF.Drawing;
using QuestPDF.Fluent;

namespace QuestPDF.Elements
{
    internal static class Renderer
    {
        private record Piece(Block? Block, float X, float Width, float Height);

        private record Page(PageDescriptor Section, List<(Piece Piece, float Y)> Pieces, float HeaderHeight, float FooterHeight);

        static Renderer() => GlobalFontSettings.FontResolver = new FontResolver();

        public static void Render(List<PageDescriptor> sections, string filePath)
        {
            var ctx = new Ctx { Graphics = XGraphics.CreateMeasureContext(new XSize(595, 842), XGraphicsUnit.Point, XPageDirection.Downwards) };
            var pages = new List<Page>();
            foreach (var section in sections)
            {
                ctx.DefaultStyle = section.Style;
                var width = section.PageSize.Width - section.MarginLeft - section.MarginRight;
                var headerHeight = section.HeaderContainer?.Measure(ctx, width) ?? 0;
                var footerHeight = section.FooterContainer?.Measure(ctx, width) ?? 0;
                var area = section.PageSize.Height - section.MarginTop - section.MarginBottom - headerHeight - footerHeight;

                var pieces = new List<Piece>();
                Flatten(ctx, section.ContentContainer, 0, width, pieces);
                // Content that is one block gets the whole area, as a page gives it (the poster's layers).
                if (pieces.Count == 1)
                    pieces[0] = pieces[0] with { Height = area };

                var page = new Page(section, new(), headerHeight, footerHeight);
                pages.Add(page);
                var y = 0f;
                foreach (var piece in pieces)
                {
                    if (y + piece.Height > area && page.Pieces.Count > 0)
                    {
                        pages.Add(page = page with { Pieces = new() });
                        y = 0;
                    }
                    page.Pieces.Add((piece, y));
                    y += piece.Height;
                }
            }

            using var pdf = new PdfDocument();
            ctx.TotalPages = pages.Count;
            foreach (var page in pages)
            {
                var section = page.Section;
                var pdfPage = pdf.AddPage();
                pdfPage.Width = XUnit.FromPoint(section.PageSize.Width);
                pdfPage.Height = XUnit.FromPoint(section.PageSize.Height);
                using var graphics = XGraphics.FromPdfPage(pdfPage);
                ctx.Graphics = graphics;
                ctx.PageNumber = pdf.PageCount;
                ctx.DefaultStyle = section.Style;
                ctx.HAlign = Align.Start;

                var width = section.PageSize.Width - section.MarginLeft - section.MarginRight;
                var top = section.MarginTop + page.HeaderHeight;
                section.HeaderContainer?.Draw(ctx, section.MarginLeft, section.MarginTop, width, page.HeaderHeight);
                foreach (var (piece, y) in page.Pieces)
                    piece.Block?.Draw(ctx, section.MarginLeft + piece.X, top + y, piece.Width, piece.Height);
                section.FooterContainer?.Draw(ctx, section.MarginLeft, section.PageSize.Height - section.MarginBottom - page.FooterHeight, width, page.FooterHeight);
            }
            pdf.Save(filePath);
        }

        /// <summary>Splits content into the pieces a page may break between: the items of a
        /// column and the rows of a table, through the plain padding around them.</summary>
        private static void Flatten(Ctx ctx, Block? block, float x, float width, List<Piece> pieces)
        {
            switch (block)
            {
                case null:
                    break;
                case Container { IsPlain: true } container:
                    if (container.PadTop > 0) pieces.Add(new Piece(null, x, width, container.PadTop));
                    Flatten(ctx, container.Child, x + container.PadLeft, width - container.PadLeft - container.PadRight, pieces);
                    if (container.PadBottom > 0) pieces.Add(new Piece(null, x, width, container.PadBottom));
                    break;
                case ColumnDescriptor column:
                    foreach (var item in column.Items)
                        Flatten(ctx, item, x, width, pieces);
                    break;
                case TableDescriptor table:
                    foreach (var row in table.Rows())
                        pieces.Add(new Piece(row, x, width, row.Measure(ctx, width)));
                    break;
                default:
                    pieces.Add(new Piece(block, x, width, block.Measure(ctx, width)));
                    break;
            }
        }
    }
}
