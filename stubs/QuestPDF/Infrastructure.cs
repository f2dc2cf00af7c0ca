// Stand-in for QuestPDF (namespaces QuestPDF and QuestPDF.Infrastructure), written from CyroTec's
// callers, not from QuestPDF: only the types and members the app uses. Windows builds use the
// real QuestPDF package.
using SkiaSharp;

namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum Unit { Point }

    public interface IContainer { }

    public interface IDocumentContainer { }

    public interface IDocument
    {
        void Compose(IDocumentContainer container);
    }

    public readonly record struct Size(float Width, float Height);

    public delegate void DrawOnCanvas(SKCanvas canvas, Size size);

    /// <summary>A text style; unset values come from the page's default style.</summary>
    public class TextStyle
    {
        internal float? Size;
        internal string? Family;
        internal string? Color;
        internal bool? IsBold;
        internal bool? IsItalic;
        internal float? Height;

        public TextStyle FontSize(float value) { Size = value; return this; }
        public TextStyle FontFamily(string value) { Family = value; return this; }
        public TextStyle FontColor(string value) { Color = value; return this; }
        // Every family maps to a font of this machine, so a fallback family is never needed.
        public TextStyle Fallback(Func<TextStyle, TextStyle> handler) => this;

        internal TextStyle Over(TextStyle basis) => new()
        {
            Size = Size ?? basis.Size, Family = Family ?? basis.Family, Color = Color ?? basis.Color,
            IsBold = IsBold ?? basis.IsBold, IsItalic = IsItalic ?? basis.IsItalic, Height = Height ?? basis.Height,
        };
    }
}
