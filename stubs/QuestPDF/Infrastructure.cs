// Stand-in for QuestPDF over PDFsharp: settings, colours, units and page sizes that BelegService
// names. Only the members it calls; the drawing is handed on to PDFsharp (see Elements.cs).
namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Must be set before a document is generated, as BelegService does.</summary>
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum Unit { Centimetre }

    public interface IContainer { }

    public interface IDocumentContainer { }

    public readonly record struct Color(byte R, byte G, byte B)
    {
        /// <summary>"#RRGGBB" or "RRGGBB".</summary>
        public static Color FromHex(string hex)
        {
            var v = Convert.ToInt32(hex.TrimStart('#'), 16);
            return new Color((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }
    }

    /// <summary>Text style; unset values come from the page's default style.</summary>
    public sealed class TextStyle
    {
        internal float? Size;
        internal bool? IsBold;
        internal Color? Colour;
        internal string? Family;

        public TextStyle FontSize(float value) { Size = value; return this; }
        public TextStyle FontFamily(string value) { Family = value; return this; }
    }
}

namespace QuestPDF.Helpers
{
    using QuestPDF.Infrastructure;

    public readonly record struct PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static readonly PageSize A4 = new(595.4f, 842f);
    }

    public static class Colors
    {
        public static readonly Color White = Color.FromHex("#FFFFFF");
        public static readonly Color Black = Color.FromHex("#000000");

        /// <summary>The grey tones of the Material palette.</summary>
        public static class Grey
        {
            public static readonly Color Lighten5 = Color.FromHex("#FAFAFA");
            public static readonly Color Lighten3 = Color.FromHex("#EEEEEE");
            public static readonly Color Lighten2 = Color.FromHex("#E0E0E0");
            public static readonly Color Darken1 = Color.FromHex("#757575");
            public static readonly Color Darken2 = Color.FromHex("#616161");
        }
    }
}
