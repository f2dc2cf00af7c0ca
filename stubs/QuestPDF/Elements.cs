// Stand-in for QuestPDF's layout elements, written from CyroTec's callers, not from QuestPDF.
// A plain box model: every block measures its height for a given width and draws itself into a
// PdfSharpCore page; it is not a layout engine.
using System.Globalization;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements
{
    public abstract class Block
    {
        internal abstract float Measure(Ctx ctx, float width);
        internal abstract void Draw(Ctx ctx, float x, float y, float width, float height);
    }

    internal enum Align { Start, Center, End }

    /// <summary>What measuring and drawing need: the graphics, the page numbers, the page's
    /// default text style and the horizontal alignment set by an enclosing container.</summary>
    internal sealed class Ctx
    {
        private static readonly Dictionary<string, XFont> _fonts = new();

        public XGraphics Graphics = null!;
        public int PageNumber = 1;
        public int TotalPages = 1;
        public TextStyle DefaultStyle = new();
        public Align HAlign = Align.Start;

        public XFont Font(TextStyle style)
        {
            var family = style.Family ?? "Lato";
            var size = style.Size ?? 12;
            var fontStyle = (style.IsBold == true ? XFontStyle.Bold : 0) | (style.IsItalic == true ? XFontStyle.Italic : 0);
            var key = $"{family}|{size}|{fontStyle}";
            lock (_fonts)
            {
                if (!_fonts.TryGetValue(key, out var font))
                    _fonts[key] = font = new XFont(family, size, fontStyle, new XPdfFontOptions(PdfFontEncoding.Unicode));
                return font;
            }
        }

        public static XColor Color(string? hex)
        {
            var digits = (hex ?? "#000000").TrimStart('#');
            var value = uint.Parse(digits, NumberStyles.HexNumber);
            return digits.Length == 8 ? XColor.FromArgb((int)value) : XColor.FromArgb(255, (int)(value >> 16) & 255, (int)(value >> 8) & 255, (int)value & 255);
        }
    }

    /// <summary>One node of a fluent chain: it carries at most one decoration (padding, background,
    /// border, alignment, height ...) and holds the next node or the content block.</summary>
    internal sealed class Container : Block, IContainer
    {
        public Container? Parent;
        public Block? Child;
        public float PadLeft, PadTop, PadRight, PadBottom;
        public string? Background;
        public float Border, BorderTop;
        public string BorderColor = "#000000";
        public Align? HAlign;
        public Align? VAlign;
        public float? FixedHeight;
        public float? MaxWidth;

        public bool IsPlain => Background == null && Border == 0 && BorderTop == 0 && HAlign == null && VAlign == null
                               && FixedHeight == null && MaxWidth == null;

        public Container Nest(Action<Container> decorate)
        {
            decorate(this);
            var next = new Container { Parent = this };
            Child = next;
            return next;
        }

        public T Place<T>(T block) where T : Block
        {
            Child = block;
            return block;
        }

        private float InnerWidth(float width) => Math.Min(width - PadLeft - PadRight, MaxWidth ?? float.MaxValue);

        internal override float Measure(Ctx ctx, float width)
            => FixedHeight ?? (Child?.Measure(ctx, InnerWidth(width)) ?? 0) + PadTop + PadBottom;

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            var g = ctx.Graphics;
            if (Background != null)
                g.DrawRectangle(new XSolidBrush(Ctx.Color(Background)), x, y, width, height);
            if (Border > 0)
                g.DrawRectangle(new XPen(Ctx.Color(BorderColor), Border), x, y, width, height);
            if (BorderTop > 0)
                g.DrawLine(new XPen(Ctx.Color(BorderColor), BorderTop), x, y, x + width, y);
            if (Child == null) return;

            var outerAlign = ctx.HAlign;
            ctx.HAlign = HAlign ?? outerAlign;
            var innerWidth = InnerWidth(width);
            var innerY = y + PadTop;
            var innerHeight = Math.Min(height, FixedHeight ?? height) - PadTop - PadBottom;
            if (VAlign is { } vAlign)
            {
                var childHeight = Math.Min(Child.Measure(ctx, innerWidth), innerHeight);
                innerY += vAlign == Align.Center ? (innerHeight - childHeight) / 2 : vAlign == Align.End ? innerHeight - childHeight : 0;
                innerHeight = childHeight;
            }
            Child.Draw(ctx, x + PadLeft, innerY, innerWidth, innerHeight);
            ctx.HAlign = outerAlign;
        }
    }

    /// <summary>Runs the app's SkiaSharp drawing on a bitmap of the block's size and places it as
    /// a picture.</summary>
    internal sealed class CanvasBlock : Block
    {
        private const int PixelsPerPoint = 2;
        private readonly DrawOnCanvas _handler;

        public CanvasBlock(DrawOnCanvas handler) => _handler = handler;

        internal override float Measure(Ctx ctx, float width) => 0;

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            if (width <= 0 || height <= 0) return;
            // This stub rasterises the drawing to a PNG at two pixels per point and places it as
            // an image, unlike QuestPDF, whose canvas element draws straight onto the document's
            // SkiaSharp canvas and keeps vector output.
            using var bitmap = new SKBitmap((int)Math.Ceiling(width * PixelsPerPoint), (int)Math.Ceiling(height * PixelsPerPoint));
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Scale(PixelsPerPoint);
                _handler(canvas, new Size(width, height));
            }
            using var image = SKImage.FromBitmap(bitmap);
            var png = image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            ctx.Graphics.DrawImage(XImage.FromStream(() => new MemoryStream(png)), x, y, width, height);
        }
    }
}
