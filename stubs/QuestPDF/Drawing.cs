// Stand-in for QuestPDF.Drawing (FontManager), written from CyroTec's callers, not from QuestPDF.
// Also holds the PdfSharpCore font resolver: a family the app names is looked up among the fonts
// registered through FontManager, then on this machine through SkiaSharp (fontconfig), which
// answers with its nearest font (DejaVu Sans on a bare Debian).
using PdfSharpCore.Fonts;
using SkiaSharp;

namespace QuestPDF.Drawing
{
    public static class FontManager
    {
        public static void RegisterFont(Stream stream)
        {
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            var bytes = memory.ToArray();
            using var data = SKData.CreateCopy(bytes);
            using var typeface = SKTypeface.FromData(data);
            if (typeface != null)
                FontResolver.Register(typeface, bytes);
        }
    }

    internal sealed class FontResolver : IFontResolver
    {
        private static readonly object _lock = new();
        private static readonly Dictionary<string, byte[]> _faces = new();
        private static readonly Dictionary<string, SKTypeface> _registered = new(StringComparer.OrdinalIgnoreCase);

        public string DefaultFontName => "sans-serif";

        internal static void Register(SKTypeface typeface, byte[] bytes)
        {
            lock (_lock)
            {
                var key = FaceName(typeface);
                _faces[key] = bytes;
                _registered[$"{typeface.FamilyName}|{typeface.IsBold}|{typeface.IsItalic}"] = typeface;
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            lock (_lock)
            {
                if (!_registered.TryGetValue($"{familyName}|{isBold}|{isItalic}", out var typeface))
                {
                    var style = new SKFontStyle(isBold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                        SKFontStyleWidth.Normal, isItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
                    typeface = SKTypeface.FromFamilyName(familyName, style) ?? SKTypeface.Default;
                }
                var face = FaceName(typeface);
                if (!_faces.ContainsKey(face))
                {
                    using var stream = typeface.OpenStream();
                    var bytes = new byte[stream.Length];
                    stream.Read(bytes, bytes.Length);
                    _faces[face] = bytes;
                }
                return new FontResolverInfo(face, isBold && !typeface.IsBold, isItalic && !typeface.IsItalic);
            }
        }

        public byte[] GetFont(string faceName)
        {
            lock (_lock) return _faces[faceName];
        }

        private static string FaceName(SKTypeface typeface) => $"{typeface.FamilyName}|{typeface.FontWeight}|{typeface.FontSlant}";
    }
}
