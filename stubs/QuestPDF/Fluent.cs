// Stand-in for QuestPDF over PDFsharp: the fluent calls that BelegService makes. They build the
// layout tree of Elements.cs; GeneratePdf lays it out on pages and draws it with PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    internal readonly List<PageDescriptor> Pages = new();

    static Document()
    {
        GlobalFontSettings.FontResolver ??= new SystemFontResolver();
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    public void GeneratePdf(Stream stream)
    {
        if (Settings.License is null)
            throw new InvalidOperationException("QuestPDF.Settings.License ist nicht gesetzt.");

        // Erst alle Seiten umbrechen, damit die Gesamtseitenzahl beim Zeichnen feststeht.
        var laidOut = new List<(PageDescriptor Page, Ctx Ctx, Element Part)>();
        foreach (var page in Pages)
        {
            var measure = XGraphics.CreateMeasureContext(new XSize(page.PageSize.Width, page.PageSize.Height),
                XGraphicsUnit.Point, XPageDirection.Downwards, null!);
            var ctx = new Ctx(measure, page.Defaults);
            Element? rest = page.ContentSlot;
            while (rest is not null)
            {
                var (head, tail) = rest.Split(ctx, page.Width, page.ContentHeight(ctx));
                // Passt nicht einmal ein Teil auf eine leere Seite, wird es ganz gezeichnet.
                laidOut.Add((page, ctx, head ?? rest));
                // Unlike QuestPDF, which stops with a layout exception when content can never fit,
                // this stub keeps the part that did not fit on its own page and ends the loop.
                rest = head is null ? null : tail;
            }
        }

        using var pdf = new PdfDocument();
        for (int n = 0; n < laidOut.Count; n++)
        {
            var (page, ctx, part) = laidOut[n];
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
            pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
            using var gfx = XGraphics.FromPdfPage(pdfPage);
            ctx.Gfx = gfx;
            ctx.Page = n + 1;
            ctx.Pages = laidOut.Count;

            var m = page.MarginPoints;
            var headerHeight = page.HeaderSlot.Measure(ctx, page.Width);
            var footerHeight = page.FooterSlot.Measure(ctx, page.Width);
            page.HeaderSlot.Draw(ctx, new XRect(m, m, page.Width, headerHeight));
            part.Draw(ctx, new XRect(m, m + headerHeight, page.Width, part.Measure(ctx, page.Width)));
            page.FooterSlot.Draw(ctx, new XRect(m, page.PageSize.Height - m - footerHeight, page.Width, footerHeight));
        }
        pdf.Save(stream, false);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal double MarginPoints;
    internal TextStyle Defaults = new();
    internal readonly Wrapper HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

    internal double Width => PageSize.Width - 2 * MarginPoints;

    internal double ContentHeight(Ctx c)
        => PageSize.Height - 2 * MarginPoints - HeaderSlot.Measure(c, Width) - FooterSlot.Measure(c, Width);

    public void Size(PageSize size) => PageSize = size;

    public void Margin(float value, Unit unit) => MarginPoints = unit switch
    {
        Unit.Centimetre => value * 72 / 2.54,
        _ => value
    };

    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Defaults = style(new TextStyle());

    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public sealed class RowDescriptor
{
    internal readonly Row Row = new();

    public IContainer RelativeItem(float size = 1) => Add(false, size);
    public IContainer ConstantItem(float size) => Add(true, size);

    private Wrapper Add(bool constant, float size)
    {
        var slot = new Wrapper();
        Row.Items.Add((constant, size, slot));
        return slot;
    }
}

public sealed class ColumnDescriptor
{
    internal readonly List<Element> Items = new();

    public IContainer Item()
    {
        var slot = new Wrapper();
        Items.Add(slot);
        return slot;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly List<float> Columns = new();

    public void RelativeColumn(float size = 1) => Columns.Add(size);
}

public sealed class TableCellDescriptor
{
    internal readonly List<Wrapper> Cells = new();

    public IContainer Cell()
    {
        var slot = new Wrapper();
        Cells.Add(slot);
        return slot;
    }
}

public sealed class TableDescriptor
{
    internal readonly TableColumnsDefinitionDescriptor Definition = new();
    internal readonly TableCellDescriptor HeaderCells = new(), BodyCells = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Definition);
    public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);
    public IContainer Cell() => BodyCells.Cell();
}

public sealed class TextSpanDescriptor
{
    internal readonly TextStyle Style;

    internal TextSpanDescriptor(TextStyle style) => Style = style;

    public TextSpanDescriptor FontSize(float value) { Style.Size = value; return this; }
    public TextSpanDescriptor Bold() { Style.IsBold = true; return this; }
    public TextSpanDescriptor FontColor(Color color) { Style.Colour = color; return this; }
}

public sealed class TextDescriptor
{
    internal readonly Text Text = new();

    public TextSpanDescriptor Span(string text) => Add(new Span(text, null));
    public TextSpanDescriptor CurrentPageNumber() => Add(new Span(null, c => c.Page.ToString()));
    public TextSpanDescriptor TotalPages() => Add(new Span(null, c => c.Pages.ToString()));

    private TextSpanDescriptor Add(Span span)
    {
        Text.Spans.Add(span);
        return new TextSpanDescriptor(span.Style);
    }
}

/// <summary>
/// FitArea changes nothing here, because every image is fitted to its area. In QuestPDF an image
/// without FitArea is fitted to its width.
/// </summary>
public sealed class ImageDescriptor
{
    /// <summary>The image is always scaled to fit its area, keeping its proportions.</summary>
    public ImageDescriptor FitArea() => this;
}

public sealed class LineDescriptor
{
    internal readonly HorizontalLine Line;

    internal LineDescriptor(HorizontalLine line) => Line = line;

    public void LineColor(Color color) => Line.Color = color;
}

public static class PageExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((Document)document).Pages.Add(page);
    }
}

public static class ContainerExtensions
{
    /// <summary>
    /// The existing child is overwritten silently. QuestPDF throws instead when a single-child
    /// container is given a second child.
    /// </summary>
    private static T Set<T>(IContainer container, T element) where T : Element
    {
        ((Wrapper)container).Child = element;
        return element;
    }

    public static IContainer Padding(this IContainer c, float value) => Set(c, new Wrapper().Inset(value, value, value, value));
    public static IContainer PaddingTop(this IContainer c, float value) => Set(c, new Wrapper().Inset(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer c, float value) => Set(c, new Wrapper().Inset(0, 0, 0, value));

    public static IContainer Border(this IContainer c, float value) => Set(c, new Border(value, value, value, value));
    public static IContainer BorderTop(this IContainer c, float value) => Set(c, new Border(value, 0, 0, 0));
    public static IContainer BorderBottom(this IContainer c, float value) => Set(c, new Border(0, 0, value, 0));

    /// <summary>Colours the border that the call before set.</summary>
    public static IContainer BorderColor(this IContainer c, Color color)
    {
        ((Border)c).Color = color;
        return c;
    }

    public static IContainer Background(this IContainer c, Color color) => Set(c, new Background(color));

    public static IContainer AlignLeft(this IContainer c) => Set(c, new Align(false, false));
    public static IContainer AlignRight(this IContainer c) => Set(c, new Align(true, false));
    public static IContainer AlignMiddle(this IContainer c) => Set(c, new Align(null, true));

    public static IContainer Height(this IContainer c, float value) => Set(c, new Sized(value, false));
    public static IContainer MaxHeight(this IContainer c, float value) => Set(c, new Sized(value, true));

    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Set(c, row.Row);
    }

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Set(c, new Column(column.Items));
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        var columns = table.Definition.Columns;
        var rows = table.BodyCells.Cells.Chunk(columns.Count).ToList();
        Set(c, new Table(columns, table.HeaderCells.Cells, rows));
    }

    public static TextSpanDescriptor Text(this IContainer c, string text)
    {
        var descriptor = new TextDescriptor();
        Set(c, descriptor.Text);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Set(c, descriptor.Text);
    }

    public static ImageDescriptor Image(this IContainer c, string path)
    {
        Set(c, new Image(() => File.OpenRead(path)));
        return new ImageDescriptor();
    }

    public static ImageDescriptor Image(this IContainer c, byte[] data)
    {
        Set(c, new Image(() => new MemoryStream(data)));
        return new ImageDescriptor();
    }

    public static LineDescriptor LineHorizontal(this IContainer c, float size)
        => new(Set(c, new HorizontalLine(size)));
}

/// <summary>
/// PDFsharp finds no font by itself: every family is drawn with the system's Arial on Windows and
/// with DejaVu Sans (fonts-dejavu-core) elsewhere.
/// </summary>
internal sealed class SystemFontResolver : IFontResolver
{
    /// <summary>
    /// familyName and italic are ignored, so FontFamily in a text style has no effect. In QuestPDF
    /// the requested family selects the typeface.
    /// </summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        => new(bold ? "bold" : "regular");

    public byte[]? GetFont(string faceName)
    {
        var bold = faceName == "bold";
        var path = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), bold ? "arialbd.ttf" : "arial.ttf")
            : Path.Combine("/usr/share/fonts/truetype/dejavu", bold ? "DejaVuSans-Bold.ttf" : "DejaVuSans.ttf");
        return File.ReadAllBytes(path);
    }
}
