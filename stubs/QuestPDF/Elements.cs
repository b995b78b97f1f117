// Stand-in for QuestPDF over PDFsharp: the layout tree that the fluent calls build, measured and
// drawn with PDFsharp. Content taller than a page is split between column items or table rows.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal sealed class Ctx(XGraphics gfx, TextStyle defaults)
{
    public XGraphics Gfx = gfx;
    public TextStyle Defaults = defaults;
    public int Page;
    public int Pages;

    public static XColor ToX(Color c) => XColor.FromArgb(c.R, c.G, c.B);
}

internal abstract class Element
{
    /// <summary>Height the element takes at the given width.</summary>
    public abstract double Measure(Ctx c, double width);

    /// <summary>Width the element needs at most, for alignment.</summary>
    public virtual double NaturalWidth(Ctx c, double width, double height) => width;

    public abstract void Draw(Ctx c, XRect r);

    /// <summary>Head that fits into avail and the tail for the next page; tail null when all fits.</summary>
    public virtual (Element? Head, Element? Tail) Split(Ctx c, double width, double avail)
        => Measure(c, width) <= avail ? (this, null) : (null, this);
}

/// <summary>A place for one child; decorations wrap their child the same way.</summary>
internal class Wrapper : Element, IContainer
{
    public Element? Child;
    protected double Left, Top, Right, Bottom;
    protected virtual bool Splittable => true;

    public Wrapper Inset(double left, double top, double right, double bottom)
    {
        Left = left; Top = top; Right = right; Bottom = bottom;
        return this;
    }

    protected XRect Inner(XRect r)
        => new(r.X + Left, r.Y + Top, Math.Max(0, r.Width - Left - Right), Math.Max(0, r.Height - Top - Bottom));

    public override double Measure(Ctx c, double width)
        => Top + Bottom + (Child?.Measure(c, Math.Max(0, width - Left - Right)) ?? 0);

    public override double NaturalWidth(Ctx c, double width, double height)
        => Left + Right + (Child?.NaturalWidth(c, Math.Max(0, width - Left - Right), height - Top - Bottom) ?? 0);

    public override void Draw(Ctx c, XRect r) => Child?.Draw(c, Inner(r));

    public override (Element? Head, Element? Tail) Split(Ctx c, double width, double avail)
    {
        if (!Splittable || Child is null || Measure(c, width) <= avail) return base.Split(c, width, avail);
        var (head, tail) = Child.Split(c, width - Left - Right, avail - Top - Bottom);
        if (head is null) return (null, this);
        if (tail is null) return (With(head), null);
        return (With(head), With(tail));
    }

    private Wrapper With(Element child)
    {
        var copy = (Wrapper)MemberwiseClone();
        copy.Child = child;
        return copy;
    }
}

internal sealed class Background(Color color) : Wrapper
{
    public override void Draw(Ctx c, XRect r)
    {
        c.Gfx.DrawRectangle(new XSolidBrush(Ctx.ToX(color)), r);
        base.Draw(c, r);
    }
}

internal sealed class Border(double top, double right, double bottom, double left) : Wrapper
{
    public Color Color = Helpers.Colors.Black;

    public override void Draw(Ctx c, XRect r)
    {
        base.Draw(c, r);
        void Line(double w, double x1, double y1, double x2, double y2)
        {
            if (w > 0) c.Gfx.DrawLine(new XPen(Ctx.ToX(Color), w), x1, y1, x2, y2);
        }
        Line(top, r.Left, r.Top, r.Right, r.Top);
        Line(right, r.Right, r.Top, r.Right, r.Bottom);
        Line(bottom, r.Left, r.Bottom, r.Right, r.Bottom);
        Line(left, r.Left, r.Top, r.Left, r.Bottom);
    }
}

/// <summary>Fixed height, or at most that height when max is set.</summary>
internal sealed class Sized(double height, bool max) : Wrapper
{
    protected override bool Splittable => false;

    public override double Measure(Ctx c, double width)
        => max ? Math.Min(height, base.Measure(c, width)) : height;

    public override double NaturalWidth(Ctx c, double width, double h)
        => base.NaturalWidth(c, width, Math.Min(h, height));

    public override void Draw(Ctx c, XRect r)
        => base.Draw(c, new XRect(r.X, r.Y, r.Width, Math.Min(r.Height, Measure(c, r.Width))));
}

/// <summary>Places its child at its natural width on the left or right, or in the vertical middle.</summary>
internal sealed class Align(bool? right, bool middle) : Wrapper
{
    protected override bool Splittable => false;

    public override double Measure(Ctx c, double width)
        => base.Measure(c, right is null ? width : base.NaturalWidth(c, width, double.PositiveInfinity));

    public override void Draw(Ctx c, XRect r)
    {
        var w = right is null ? r.Width : Math.Min(r.Width, base.NaturalWidth(c, r.Width, r.Height));
        var h = middle ? Math.Min(r.Height, base.Measure(c, w)) : r.Height;
        var x = right == true ? r.Right - w : r.X;
        var y = middle ? r.Y + (r.Height - h) / 2 : r.Y;
        base.Draw(c, new XRect(x, y, w, h));
    }
}

/// <summary>
/// Row keeps Element's Split, so a row that does not fit the rest of a page moves to the next page
/// as a whole. QuestPDF's Row can instead continue its items on the next page.
/// </summary>
internal sealed class Row : Element
{
    public readonly List<(bool Constant, double Size, Wrapper Slot)> Items = new();

    private double[] Widths(double width)
    {
        var fixedSum = Items.Where(i => i.Constant).Sum(i => i.Size);
        var relSum = Items.Where(i => !i.Constant).Sum(i => i.Size);
        var perUnit = relSum > 0 ? Math.Max(0, width - fixedSum) / relSum : 0;
        return Items.Select(i => i.Constant ? i.Size : i.Size * perUnit).ToArray();
    }

    public override double Measure(Ctx c, double width)
    {
        var widths = Widths(width);
        return Items.Select((i, n) => i.Slot.Measure(c, widths[n])).DefaultIfEmpty(0).Max();
    }

    public override void Draw(Ctx c, XRect r)
    {
        var widths = Widths(r.Width);
        var x = r.X;
        for (int n = 0; n < Items.Count; n++)
        {
            Items[n].Slot.Draw(c, new XRect(x, r.Y, widths[n], r.Height));
            x += widths[n];
        }
    }
}

internal sealed class Column(List<Element> items) : Element
{
    public override double Measure(Ctx c, double width) => items.Sum(i => i.Measure(c, width));

    public override double NaturalWidth(Ctx c, double width, double height)
        => items.Select(i => i.NaturalWidth(c, width, height)).DefaultIfEmpty(0).Max();

    public override void Draw(Ctx c, XRect r)
    {
        var y = r.Y;
        foreach (var item in items)
        {
            var h = item.Measure(c, r.Width);
            item.Draw(c, new XRect(r.X, y, r.Width, h));
            y += h;
        }
    }

    public override (Element? Head, Element? Tail) Split(Ctx c, double width, double avail)
    {
        var head = new List<Element>();
        double used = 0;
        for (int n = 0; n < items.Count; n++)
        {
            var h = items[n].Measure(c, width);
            if (used + h <= avail)
            {
                head.Add(items[n]);
                used += h;
                continue;
            }
            var (itemHead, itemTail) = items[n].Split(c, width, avail - used);
            if (itemHead is not null) head.Add(itemHead);
            if (head.Count == 0) return (null, this);
            var tail = new List<Element>();
            if (itemTail is not null) tail.Add(itemTail);
            tail.AddRange(items.Skip(n + 1));
            return (new Column(head), new Column(tail));
        }
        return (this, null);
    }
}

/// <summary>Relative columns, a header row repeated on every page, and body rows.</summary>
internal sealed class Table(List<float> columns, List<Wrapper> header, List<Wrapper[]> rows) : Element
{
    private double[] Widths(double width)
        => columns.Select(w => width * w / columns.Sum()).ToArray();

    private double RowHeight(Ctx c, IReadOnlyList<Wrapper> cells, double[] widths)
        => cells.Select((cell, n) => cell.Measure(c, widths[n])).DefaultIfEmpty(0).Max();

    public override double Measure(Ctx c, double width)
    {
        var widths = Widths(width);
        return RowHeight(c, header, widths) + rows.Sum(row => RowHeight(c, row, widths));
    }

    public override void Draw(Ctx c, XRect r)
    {
        var widths = Widths(r.Width);
        var y = r.Y;
        foreach (var row in rows.Prepend(header.ToArray()))
        {
            var h = RowHeight(c, row, widths);
            var x = r.X;
            for (int n = 0; n < row.Length; n++)
            {
                row[n].Draw(c, new XRect(x, y, widths[n], h));
                x += widths[n];
            }
            y += h;
        }
    }

    public override (Element? Head, Element? Tail) Split(Ctx c, double width, double avail)
    {
        var widths = Widths(width);
        var used = RowHeight(c, header, widths);
        int count = 0;
        while (count < rows.Count)
        {
            var h = RowHeight(c, rows[count], widths);
            if (used + h > avail) break;
            used += h;
            count++;
        }
        if (count == rows.Count) return (this, null);
        if (count == 0) return (null, this);
        return (new Table(columns, header, rows.Take(count).ToList()),
                new Table(columns, header, rows.Skip(count).ToList()));
    }
}

internal sealed class Span(string? text, Func<Ctx, string>? dynamic)
{
    public readonly TextStyle Style = new();

    public string Resolve(Ctx c) => text ?? dynamic!(c);

    public XFont Font(Ctx c) => new(Style.Family ?? c.Defaults.Family ?? "Arial",
        Style.Size ?? c.Defaults.Size ?? 12,
        Style.IsBold ?? c.Defaults.IsBold ?? false ? XFontStyleEx.Bold : XFontStyleEx.Regular);

    public XBrush Brush(Ctx c) => new XSolidBrush(Ctx.ToX(Style.Colour ?? c.Defaults.Colour ?? Helpers.Colors.Black));
}

/// <summary>Spans wrapped into lines at word boundaries; a line break in the text starts a new line.</summary>
internal sealed class Text : Element
{
    public readonly List<Span> Spans = new();

    private sealed class Line
    {
        public readonly List<(string Text, Span Span)> Runs = new();
        public double Width, Height, Ascent;
    }

    private List<Line> Layout(Ctx c, double width)
    {
        var lines = new List<Line> { new() };
        foreach (var span in Spans)
        {
            var font = span.Font(c);
            var parts = span.Resolve(c).Split('\n');
            for (int p = 0; p < parts.Length; p++)
            {
                if (p > 0) lines.Add(new Line());
                foreach (Match m in Regex.Matches(parts[p].TrimEnd('\r'), @"\S+\s*|\s+"))
                {
                    var line = lines[^1];
                    var token = m.Value;
                    if (line.Runs.Count > 0 && line.Width + c.Gfx.MeasureString(token.TrimEnd(), font).Width > width)
                    {
                        line = new Line();
                        lines.Add(line);
                        token = token.TrimStart();
                    }
                    if (line.Runs.Count > 0 && line.Runs[^1].Span == span)
                        line.Runs[^1] = (line.Runs[^1].Text + token, span);
                    else
                        line.Runs.Add((token, span));
                    line.Width += c.Gfx.MeasureString(token, font).Width;
                }
            }
        }
        foreach (var line in lines)
        {
            var fonts = line.Runs.Count > 0
                ? line.Runs.Select(run => run.Span.Font(c)).ToList()
                : [(Spans.FirstOrDefault() ?? new Span("", null)).Font(c)];
            line.Height = fonts.Max(f => f.GetHeight());
            line.Ascent = fonts.Max(f => f.Size * f.Metrics.Ascent / f.Metrics.UnitsPerEm);
        }
        return lines;
    }

    public override double Measure(Ctx c, double width) => Layout(c, width).Sum(l => l.Height);

    public override double NaturalWidth(Ctx c, double width, double height)
        => Math.Min(width, Layout(c, width).Max(l => l.Width) + 0.01);

    public override void Draw(Ctx c, XRect r)
    {
        var y = r.Y;
        foreach (var line in Layout(c, r.Width))
        {
            var x = r.X;
            foreach (var (text, span) in line.Runs)
            {
                var font = span.Font(c);
                c.Gfx.DrawString(text, font, span.Brush(c), x, y + line.Ascent);
                x += c.Gfx.MeasureString(text, font).Width;
            }
            y += line.Height;
        }
    }
}

/// <summary>An image scaled to fit its area, keeping its proportions.</summary>
internal sealed class Image(Func<Stream> open) : Element
{
    private XImage? _image;
    private XImage Picture => _image ??= XImage.FromStream(open());

    private double Ratio => (double)Picture.PixelHeight / Picture.PixelWidth;

    public override double Measure(Ctx c, double width) => width * Ratio;

    public override double NaturalWidth(Ctx c, double width, double height) => Math.Min(width, height / Ratio);

    public override void Draw(Ctx c, XRect r)
    {
        var w = NaturalWidth(c, r.Width, r.Height);
        c.Gfx.DrawImage(Picture, r.X, r.Y, w, w * Ratio);
    }
}

internal sealed class HorizontalLine(double size) : Element
{
    public Color Color = Helpers.Colors.Black;

    public override double Measure(Ctx c, double width) => size;

    public override void Draw(Ctx c, XRect r)
        => c.Gfx.DrawLine(new XPen(Ctx.ToX(Color), size), r.Left, r.Top + size / 2, r.Right, r.Top + size / 2);
}
