// Stand-in for QuestPDF written for TeldeFen (only the members the App calls).
using System.Globalization;
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal enum SpanKind { Text, PageNumber, TotalPages }

/// <summary>Spans of styled text, wrapped at spaces to the width (a word longer than a line is
/// broken between characters). Lines are set left to right; a line box is the font size times the
/// line height when one is set, else the font's own spacing. Glyphs start at the line's top when
/// the box is smaller than the font, so a short fixed-height slot shows its text running over the
/// slot's bottom rather than above it. Text is never split across pages.</summary>
internal sealed partial class TextElement : Element
{
    private sealed record Run(string Text, SKPaint Paint, float X);

    private sealed class Line
    {
        public List<Run> Runs { get; } = [];
        public float X { get; set; }
        public float Ink { get; set; }
        public float Ascent { get; set; }
        public float Descent { get; set; }
        public float Box { get; set; }

        public void Include(SKPaint paint, float? lineHeight)
        {
            var metrics = paint.FontMetrics;
            Ascent = Math.Max(Ascent, -metrics.Ascent);
            Descent = Math.Max(Descent, metrics.Descent);
            var natural = metrics.Descent - metrics.Ascent + metrics.Leading;
            Box = Math.Max(Box, lineHeight is { } factor ? paint.TextSize * factor : natural);
        }
    }

    [GeneratedRegex(@"\n|[^\S\n]+|[^\s]+[^\S\n]*")]
    private static partial Regex Pieces();

    private (RenderContext Context, float Width, int Page, int Total, List<Line> Lines)? cache;

    public TextStyle DefaultStyle { get; set; } = TextStyle.Default;
    public List<TextSpanDescriptor> Spans { get; } = [];

    private List<Line> Layout(RenderContext context, float width)
    {
        if (cache is { } c && c.Context == context && c.Width == width
            && c.Page == context.PageNumber && c.Total == context.TotalPages)
            return c.Lines;
        var lines = new List<Line> { new() };
        foreach (var span in Spans)
        {
            var style = span.Style.Over(DefaultStyle);
            var paint = context.TextPaint(style.Family ?? "Lato", style.Bold ?? false, style.Size ?? 12,
                style.Color ?? "#000000");
            var text = span.Kind switch
            {
                SpanKind.PageNumber => context.PageNumber.ToString(CultureInfo.InvariantCulture),
                SpanKind.TotalPages => context.TotalPages.ToString(CultureInfo.InvariantCulture),
                _ => span.Text.Replace("\r\n", "\n").Replace('\r', '\n'),
            };
            lines[^1].Include(paint, style.LineHeight);
            foreach (Match match in Pieces().Matches(text))
            {
                var piece = match.Value;
                if (piece == "\n")
                {
                    lines.Add(new Line());
                    lines[^1].Include(paint, style.LineHeight);
                    continue;
                }
                var word = piece.TrimEnd();
                var wordWidth = paint.MeasureText(word);
                var line = lines[^1];
                if (line.Runs.Count > 0 && line.X + wordWidth > width + Epsilon)
                {
                    lines.Add(line = new Line());
                    line.Include(paint, style.LineHeight);
                    // Spaces that would start a wrapped line are dropped.
                    if (word.Length == 0)
                        continue;
                }
                // A word wider than a whole line is broken where the line is full.
                while (wordWidth > width + Epsilon && word.Length > 1)
                {
                    var count = Math.Max(1, (int)paint.BreakText(word, Math.Max(width, 0)));
                    if (count >= word.Length)
                        break;
                    Add(line, word[..count], paint, word[..count]);
                    lines.Add(line = new Line());
                    line.Include(paint, style.LineHeight);
                    word = word[count..];
                    piece = piece[count..];
                    wordWidth = paint.MeasureText(word);
                }
                Add(line, piece, paint, word);
            }
        }
        cache = (context, width, context.PageNumber, context.TotalPages, lines);
        return lines;
    }

    private static void Add(Line line, string piece, SKPaint paint, string word)
    {
        if (word.Length > 0)
            line.Ink = line.X + paint.MeasureText(word);
        if (line.Runs.Count > 0 && line.Runs[^1].Paint == paint)
            line.Runs[^1] = line.Runs[^1] with { Text = line.Runs[^1].Text + piece };
        else
            line.Runs.Add(new Run(piece, paint, line.X));
        line.X += paint.MeasureText(piece);
    }

    public override Plan Measure(RenderContext context, float width, float height)
    {
        var lines = Layout(context, width);
        var total = lines.Sum(l => l.Box);
        return total > height + Epsilon ? Plan.None : new Plan(lines.Max(l => l.Ink), total, Fit.Full);
    }

    public override void Draw(RenderContext context, SKRect area)
    {
        var y = area.Top;
        foreach (var line in Layout(context, area.Width))
        {
            var baseline = y + Math.Max(0, (line.Box - line.Ascent - line.Descent) / 2) + line.Ascent;
            foreach (var run in line.Runs)
                context.Canvas?.DrawText(run.Text, area.Left + run.X, baseline, run.Paint);
            y += line.Box;
        }
    }
}

/// <summary>A picture scaled to the width offered, keeping its aspect ratio.</summary>
internal sealed class ImageElement(SKImage image) : Element
{
    private float HeightFor(float width) => width * image.Height / image.Width;

    public override Plan Measure(RenderContext context, float width, float height)
        => HeightFor(width) > height + Epsilon ? Plan.None : new Plan(width, HeightFor(width), Fit.Full);

    public override void Draw(RenderContext context, SKRect area)
    {
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        context.Canvas?.DrawImage(image, SKRect.Create(area.Left, area.Top, area.Width, HeightFor(area.Width)), paint);
    }
}

/// <summary>A black rule: a horizontal one across the width at the top of its slot, a vertical
/// one down the height at the left of its slot.</summary>
internal sealed class LineElement(bool vertical, float thickness) : Element
{
    public override Plan Measure(RenderContext context, float width, float height)
        => vertical ? new Plan(thickness, 0, Fit.Full)
            : thickness > height + Epsilon ? Plan.None : new Plan(width, thickness, Fit.Full);

    public override void Draw(RenderContext context, SKRect area)
    {
        using var paint = new SKPaint
        {
            Color = SKColors.Black, StrokeWidth = thickness, Style = SKPaintStyle.Stroke, IsAntialias = true,
        };
        var half = thickness / 2;
        if (vertical)
            context.Canvas?.DrawLine(area.Left + half, area.Top, area.Left + half, area.Bottom, paint);
        else
            context.Canvas?.DrawLine(area.Left, area.Top + half, area.Right, area.Top + half, paint);
    }
}
