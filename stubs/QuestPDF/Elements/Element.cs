// Stand-in for QuestPDF written for TeldeFen (only the members the App calls).
using System.Collections.Concurrent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>How much of an element's remaining content fits the space offered.</summary>
internal enum Fit { None, Partial, Full }

/// <summary>The outcome of measuring: the size the element would take and how much of it fits.</summary>
internal readonly record struct Plan(float Width, float Height, Fit Fit)
{
    public static readonly Plan None = new(0, 0, Fit.None);
}

/// <summary>What every element sees while measuring and drawing: the page numbers, the canvas
/// (null while pages are only being counted) and the fonts.</summary>
internal sealed class RenderContext : IDisposable
{
    private static readonly ConcurrentDictionary<(string Family, bool Bold), SKTypeface> Typefaces = new();
    private readonly Dictionary<(string, bool, float, string), SKPaint> paints = new();

    public SKCanvas? Canvas { get; set; }
    public int PageNumber { get; set; }
    public int TotalPages { get; set; }

    /// <summary>The family asked for, or the system's default typeface when it is not installed
    /// (the font manager may offer some other near match; that is not taken).</summary>
    private static SKTypeface Typeface(string family, bool bold) => Typefaces.GetOrAdd((family, bold), key =>
    {
        var style = key.Bold ? SKFontStyle.Bold : SKFontStyle.Normal;
        var asked = SKTypeface.FromFamilyName(key.Family, style);
        if (asked is not null && string.Equals(asked.FamilyName, key.Family, StringComparison.OrdinalIgnoreCase))
            return asked;
        return SKTypeface.FromFamilyName(null, style) ?? SKTypeface.Default;
    });

    public SKPaint TextPaint(string family, bool bold, float size, string color)
    {
        var key = (family, bold, size, color);
        if (!paints.TryGetValue(key, out var paint))
            paints[key] = paint = new SKPaint
            {
                Typeface = Typeface(family, bold),
                TextSize = size,
                Color = SKColor.Parse(color),
                IsAntialias = true,
                SubpixelText = true,
            };
        return paint;
    }

    public void Dispose()
    {
        foreach (var paint in paints.Values)
            paint.Dispose();
        paints.Clear();
    }
}

/// <summary>A node of the layout. Measure asks what the not yet drawn rest needs in a space;
/// Draw paints what fits an area and moves past it, so the next page goes on from there.</summary>
internal abstract class Element
{
    /// <summary>Slack for sums of floats, so a part measured to fit still fits when drawn.</summary>
    public const float Epsilon = 0.01f;

    public abstract Plan Measure(RenderContext context, float width, float height);

    public abstract void Draw(RenderContext context, SKRect area);

    /// <summary>Back to the start, for the next pass or the next page's header and footer.</summary>
    public virtual void Reset() { }
}

/// <summary>An IContainer: holds at most one child and passes everything through to it.</summary>
internal class Slot : Element, ITableCellContainer
{
    public Element? Child { get; set; }

    public override Plan Measure(RenderContext context, float width, float height)
        => Child?.Measure(context, width, height) ?? new Plan(0, 0, Fit.Full);

    public override void Draw(RenderContext context, SKRect area) => Child?.Draw(context, area);

    public override void Reset() => Child?.Reset();
}

/// <summary>Space above and below the child, on every page the child runs over.</summary>
internal sealed class Padding(float top, float bottom) : Slot
{
    public override Plan Measure(RenderContext context, float width, float height)
    {
        if (top + bottom > height + Epsilon)
            return Plan.None;
        var plan = base.Measure(context, width, height - top - bottom);
        return plan.Fit == Fit.None ? plan : plan with { Height = plan.Height + top + bottom };
    }

    public override void Draw(RenderContext context, SKRect area)
        => base.Draw(context, new SKRect(area.Left, area.Top + top, area.Right, area.Bottom - bottom));
}

/// <summary>A fixed width (never wider than the space offered).</summary>
internal sealed class FixedWidth(float width) : Slot
{
    public override Plan Measure(RenderContext context, float available, float height)
    {
        var inner = Math.Min(width, available);
        var plan = base.Measure(context, inner, height);
        return plan.Fit == Fit.None ? plan : plan with { Width = inner };
    }

    public override void Draw(RenderContext context, SKRect area)
        => base.Draw(context, SKRect.Create(area.Left, area.Top, Math.Min(width, area.Width), area.Height));
}

/// <summary>A fixed height. The child is never measured against it: content taller than the slot
/// is drawn from the slot's top and runs over its bottom, and the slot is never split.</summary>
internal sealed class FixedHeight(float height) : Slot
{
    public override Plan Measure(RenderContext context, float width, float available)
        => height > available + Epsilon ? Plan.None : new Plan(width, height, Fit.Full);

    public override void Draw(RenderContext context, SKRect area)
        => base.Draw(context, SKRect.Create(area.Left, area.Top, area.Width, height));
}

/// <summary>Puts the child at the right edge or the middle of the width, at its own width.</summary>
internal sealed class Align(bool right) : Slot
{
    public override Plan Measure(RenderContext context, float width, float height)
    {
        var plan = base.Measure(context, width, height);
        return plan.Fit == Fit.None ? plan : plan with { Width = width };
    }

    public override void Draw(RenderContext context, SKRect area)
    {
        // Only the width is wanted here, so the child is measured without a height limit: in a
        // fixed-height slot its text may be taller than the slot and is still drawn.
        var width = Math.Min(base.Measure(context, area.Width, float.PositiveInfinity).Width, area.Width);
        var left = right ? area.Right - width : area.Left + (area.Width - width) / 2;
        base.Draw(context, new SKRect(left, area.Top, left + width, area.Bottom));
    }
}
