// Stand-in for QuestPDF.Fluent, written from CyroTec's callers, not from QuestPDF: the document,
// page and descriptor types and the fluent extensions the app calls. The app's composition
// lambdas run for real; Renderer.cs writes the result as a PDF through PdfSharpCore.
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public class Document : IDocument
    {
        private readonly Action<IDocumentContainer> _handler;
        private Document(Action<IDocumentContainer> handler) => _handler = handler;

        public static Document Create(Action<IDocumentContainer> handler) => new(handler);

        public void Compose(IDocumentContainer container) => _handler(container);
    }

    internal sealed class DocumentContainer : IDocumentContainer
    {
        public readonly List<PageDescriptor> Pages = new();
    }

    public static class DocumentExtensions
    {
        public static IDocumentContainer Page(this IDocumentContainer document, Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            ((DocumentContainer)document).Pages.Add(page);
            return document;
        }

        public static void GeneratePdf(this IDocument document, string filePath)
        {
            var container = new DocumentContainer();
            document.Compose(container);
            Renderer.Render(container.Pages, filePath);
        }
    }

    public class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float MarginLeft, MarginTop, MarginRight, MarginBottom;
        internal TextStyle Style = new();
        internal Container? HeaderContainer, ContentContainer, FooterContainer;

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value, Unit unit = Unit.Point) { MarginVertical(value); MarginHorizontal(value); }
        public void MarginVertical(float value, Unit unit = Unit.Point) => MarginTop = MarginBottom = value;
        public void MarginHorizontal(float value, Unit unit = Unit.Point) => MarginLeft = MarginRight = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(new TextStyle());
        public IContainer Header() => HeaderContainer ??= new Container();
        public IContainer Content() => ContentContainer ??= new Container();
        public IContainer Footer() => FooterContainer ??= new Container();
    }

    public class ColumnDescriptor : Block
    {
        internal readonly List<Container> Items = new();

        public IContainer Item()
        {
            var item = new Container();
            Items.Add(item);
            return item;
        }

        internal override float Measure(Ctx ctx, float width) => Items.Sum(i => i.Measure(ctx, width));

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            foreach (var item in Items)
            {
                var itemHeight = item.Measure(ctx, width);
                item.Draw(ctx, x, y, width, itemHeight);
                y += itemHeight;
            }
        }
    }

    public class RowDescriptor : Block
    {
        // Size > 0 is a relative share, size < 0 a constant width of -size points.
        internal readonly List<(float Size, Container Item)> Items = new();

        public IContainer RelativeItem(float size = 1) => Add(size);
        public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(-size);
        public IContainer AutoItem() => Add(1);

        internal IContainer Add(float size, Container? item = null)
        {
            item ??= new Container();
            Items.Add((size, item));
            return item;
        }

        private float[] Widths(float width)
        {
            var constant = Items.Where(i => i.Size < 0).Sum(i => -i.Size);
            var relative = Items.Where(i => i.Size > 0).Sum(i => i.Size);
            var share = relative > 0 ? Math.Max(0, width - constant) / relative : 0;
            return Items.Select(i => i.Size < 0 ? -i.Size : i.Size * share).ToArray();
        }

        internal override float Measure(Ctx ctx, float width)
        {
            var widths = Widths(width);
            return Items.Select((i, n) => i.Item.Measure(ctx, widths[n])).DefaultIfEmpty(0).Max();
        }

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            var widths = Widths(width);
            for (var n = 0; n < Items.Count; n++)
            {
                Items[n].Item.Draw(ctx, x, y, widths[n], height);
                x += widths[n];
            }
        }
    }

    public class TableColumnsDefinitionDescriptor
    {
        internal readonly List<float> Columns = new();

        public void RelativeColumn(float size = 1) => Columns.Add(size);
        public void ConstantColumn(float size, Unit unit = Unit.Point) => Columns.Add(-size);
    }

    /// <summary>Cells fill rows left to right, wrapping at the column count.</summary>
    public class TableDescriptor : Block
    {
        private readonly TableColumnsDefinitionDescriptor _columns = new();
        private readonly List<Container> _cells = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(_columns);

        public IContainer Cell()
        {
            var cell = new Container();
            _cells.Add(cell);
            return cell;
        }

        internal IEnumerable<RowDescriptor> Rows()
        {
            var count = Math.Max(1, _columns.Columns.Count);
            foreach (var chunk in _cells.Chunk(count))
            {
                var row = new RowDescriptor();
                for (var n = 0; n < chunk.Length; n++)
                    row.Add(n < _columns.Columns.Count ? _columns.Columns[n] : 1, chunk[n]);
                yield return row;
            }
        }

        internal override float Measure(Ctx ctx, float width) => Rows().Sum(r => r.Measure(ctx, width));

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            foreach (var row in Rows())
            {
                var rowHeight = row.Measure(ctx, width);
                row.Draw(ctx, x, y, width, rowHeight);
                y += rowHeight;
            }
        }
    }

    /// <summary>Every layer is drawn over the same area, in order.</summary>
    public class LayersDescriptor : Block
    {
        private readonly List<Container> _layers = new();

        public IContainer Layer()
        {
            var layer = new Container();
            _layers.Add(layer);
            return layer;
        }

        public IContainer PrimaryLayer() => Layer();

        internal override float Measure(Ctx ctx, float width) => _layers.Select(l => l.Measure(ctx, width)).DefaultIfEmpty(0).Max();

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            foreach (var layer in _layers)
                layer.Draw(ctx, x, y, width, height);
        }
    }

    public class TextSpanDescriptor
    {
        internal readonly Func<Ctx, string> Content;
        internal readonly TextStyle Style = new();
        internal float? Spacing;

        internal TextSpanDescriptor(Func<Ctx, string> content) => Content = content;

        public TextSpanDescriptor FontSize(float value) { Style.FontSize(value); return this; }
        public TextSpanDescriptor FontColor(string value) { Style.FontColor(value); return this; }
        public TextSpanDescriptor FontFamily(string value) { Style.FontFamily(value); return this; }
        public TextSpanDescriptor Bold() { Style.IsBold = true; return this; }
        public TextSpanDescriptor Italic() { Style.IsItalic = true; return this; }
        public TextSpanDescriptor LineHeight(float? value) { Style.Height = value; return this; }
        public TextSpanDescriptor LetterSpacing(float value) { Spacing = value; return this; }
    }

    /// <summary>A paragraph of spans, wrapped at word boundaries to the width it is given.</summary>
    public class TextDescriptor : Block
    {
        private readonly List<TextSpanDescriptor> _spans = new();

        public TextSpanDescriptor Span(string? text) => Add(_ => text ?? "");
        public TextSpanDescriptor CurrentPageNumber() => Add(ctx => ctx.PageNumber.ToString());
        public TextSpanDescriptor TotalPages() => Add(ctx => ctx.TotalPages.ToString());

        private TextSpanDescriptor Add(Func<Ctx, string> content)
        {
            var span = new TextSpanDescriptor(content);
            _spans.Add(span);
            return span;
        }

        private sealed class Line
        {
            public readonly List<(string Text, XFont Font, XColor Color, float Width)> Pieces = new();
            public float Width, Size, Height;
        }

        private List<Line> Layout(Ctx ctx, float width)
        {
            var lines = new List<Line> { new() };
            foreach (var span in _spans)
            {
                var style = span.Style.Over(ctx.DefaultStyle);
                var font = ctx.Font(style);
                var color = Ctx.Color(style.Color);
                var size = style.Size ?? 12;
                void Grow(Line line)
                {
                    line.Size = Math.Max(line.Size, size);
                    line.Height = Math.Max(line.Height, size * 1.2f * (style.Height ?? 1));
                }
                // An empty line still takes the height of its text.
                Grow(lines[^1]);
                var parts = span.Content(ctx).Split('\n');
                for (var p = 0; p < parts.Length; p++)
                {
                    if (p > 0) { lines.Add(new Line()); Grow(lines[^1]); }
                    foreach (Match word in Regex.Matches(parts[p], @"\S*\s*"))
                    {
                        if (word.Length == 0) continue;
                        var wordWidth = (float)ctx.Graphics.MeasureString(word.Value, font).Width;
                        if (lines[^1].Pieces.Count > 0 && lines[^1].Width + wordWidth > width + 0.5f)
                        {
                            if (string.IsNullOrWhiteSpace(word.Value)) continue;
                            lines.Add(new Line());
                        }
                        lines[^1].Pieces.Add((word.Value, font, color, wordWidth));
                        lines[^1].Width += wordWidth;
                        Grow(lines[^1]);
                    }
                }
            }
            return lines;
        }

        internal override float Measure(Ctx ctx, float width) => Layout(ctx, width).Sum(l => l.Height);

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            foreach (var line in Layout(ctx, width))
            {
                var lineX = x + ctx.HAlign switch { Align.Center => (width - line.Width) / 2, Align.End => width - line.Width, _ => 0 };
                foreach (var piece in line.Pieces)
                {
                    ctx.Graphics.DrawString(piece.Text, piece.Font, new XSolidBrush(piece.Color), lineX, y + line.Size * 0.95f);
                    lineX += piece.Width;
                }
                y += line.Height;
            }
        }
    }

    /// <summary>An image scaled into its box, keeping its proportions.</summary>
    public class ImageDescriptor : Block
    {
        private readonly byte[] _bytes;
        private XImage? _image;

        internal ImageDescriptor(byte[] bytes) => _bytes = bytes;

        private XImage Image => _image ??= XImage.FromStream(() => new MemoryStream(_bytes));

        public void FitArea() { }
        public void FitHeight() { }

        internal override float Measure(Ctx ctx, float width) => width * Image.PixelHeight / Image.PixelWidth;

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            var scale = Math.Min(width / Image.PixelWidth, height / Image.PixelHeight);
            var drawWidth = Image.PixelWidth * scale;
            x += ctx.HAlign switch { Align.Center => (width - drawWidth) / 2, Align.End => width - drawWidth, _ => 0 };
            ctx.Graphics.DrawImage(Image, x, y, drawWidth, Image.PixelHeight * scale);
        }
    }

    public class LineDescriptor : Block
    {
        private readonly float _thickness;
        private string _color = "#000000";

        internal LineDescriptor(float thickness) => _thickness = thickness;

        public void LineColor(string color) => _color = color;

        internal override float Measure(Ctx ctx, float width) => _thickness;

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
            => ctx.Graphics.DrawLine(new XPen(Ctx.Color(_color), _thickness), x, y + _thickness / 2, x + width, y + _thickness / 2);
    }

    public static class ContainerExtensions
    {
        private static Container Node(IContainer container) => (Container)container;

        private static IContainer Pad(IContainer container, float left, float top, float right, float bottom)
            => Node(container).Nest(n => { n.PadLeft = left; n.PadTop = top; n.PadRight = right; n.PadBottom = bottom; });

        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);
        public static void Column(this IContainer container, Action<ColumnDescriptor> handler) => handler(Node(container).Place(new ColumnDescriptor()));
        public static void Row(this IContainer container, Action<RowDescriptor> handler) => handler(Node(container).Place(new RowDescriptor()));
        public static void Table(this IContainer container, Action<TableDescriptor> handler) => handler(Node(container).Place(new TableDescriptor()));
        public static void Layers(this IContainer container, Action<LayersDescriptor> handler) => handler(Node(container).Place(new LayersDescriptor()));
        public static void Canvas(this IContainer container, DrawOnCanvas handler) => Node(container).Place(new CanvasBlock(handler));
        public static ImageDescriptor Image(this IContainer container, byte[] bytes) => Node(container).Place(new ImageDescriptor(bytes));
        public static LineDescriptor LineHorizontal(this IContainer container, float thickness) => Node(container).Place(new LineDescriptor(thickness));
        public static void Text(this IContainer container, Action<TextDescriptor> handler) => handler(Node(container).Place(new TextDescriptor()));
        public static TextSpanDescriptor Text(this IContainer container, string? text) => Node(container).Place(new TextDescriptor()).Span(text);

        public static IContainer Padding(this IContainer container, float value, Unit unit = Unit.Point) => Pad(container, value, value, value, value);
        public static IContainer PaddingTop(this IContainer container, float value, Unit unit = Unit.Point) => Pad(container, 0, value, 0, 0);
        public static IContainer PaddingBottom(this IContainer container, float value, Unit unit = Unit.Point) => Pad(container, 0, 0, 0, value);
        public static IContainer PaddingLeft(this IContainer container, float value, Unit unit = Unit.Point) => Pad(container, value, 0, 0, 0);
        public static IContainer PaddingRight(this IContainer container, float value, Unit unit = Unit.Point) => Pad(container, 0, 0, value, 0);
        public static IContainer PaddingVertical(this IContainer container, float value, Unit unit = Unit.Point) => Pad(container, 0, value, 0, value);
        public static IContainer PaddingHorizontal(this IContainer container, float value, Unit unit = Unit.Point) => Pad(container, value, 0, value, 0);

        public static IContainer Background(this IContainer container, string color) => Node(container).Nest(n => n.Background = color);
        public static IContainer Border(this IContainer container, float width) => Node(container).Nest(n => n.Border = width);
        public static IContainer BorderTop(this IContainer container, float width) => Node(container).Nest(n => n.BorderTop = width);

        // The colour belongs to the border set just before it in the chain.
        public static IContainer BorderColor(this IContainer container, string color)
        {
            for (var n = Node(container).Parent; n != null; n = n.Parent)
                if (n.Border > 0 || n.BorderTop > 0) { n.BorderColor = color; break; }
            return container;
        }

        public static IContainer AlignLeft(this IContainer container) => Node(container).Nest(n => n.HAlign = Align.Start);
        public static IContainer AlignCenter(this IContainer container) => Node(container).Nest(n => n.HAlign = Align.Center);
        public static IContainer AlignRight(this IContainer container) => Node(container).Nest(n => n.HAlign = Align.End);
        public static IContainer AlignTop(this IContainer container) => Node(container).Nest(n => n.VAlign = Align.Start);
        public static IContainer AlignMiddle(this IContainer container) => Node(container).Nest(n => n.VAlign = Align.Center);
        public static IContainer AlignBottom(this IContainer container) => Node(container).Nest(n => n.VAlign = Align.End);
        public static IContainer Height(this IContainer container, float value, Unit unit = Unit.Point) => Node(container).Nest(n => n.FixedHeight = value);
        public static IContainer MaxWidth(this IContainer container, float value) => Node(container).Nest(n => n.MaxWidth = value);
        // The area a page gives its content is already the full height (see Renderer).
        public static IContainer ExtendVertical(this IContainer container) => container;
    }
}
