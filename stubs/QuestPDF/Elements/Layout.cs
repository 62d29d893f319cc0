// Stand-in for QuestPDF written for TeldeFen (only the members the App calls).
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>Items stacked top to bottom with a gap between them. An item that does not fit moves
/// to the next page; an item that fits in part (a table) is drawn in part and goes on there.</summary>
internal sealed class Column : Element
{
    private int next;

    public List<Slot> Items { get; } = [];
    public float Spacing { get; set; }

    public override Plan Measure(RenderContext context, float width, float height)
    {
        float used = 0, widest = 0;
        var any = false;
        for (var i = next; i < Items.Count; i++)
        {
            var top = any ? used + Spacing : used;
            var plan = Items[i].Measure(context, width, height - top);
            if (plan.Fit == Fit.None)
                return any ? new Plan(widest, used, Fit.Partial) : Plan.None;
            widest = Math.Max(widest, plan.Width);
            used = top + plan.Height;
            any = true;
            if (plan.Fit == Fit.Partial)
                return new Plan(widest, used, Fit.Partial);
        }
        return new Plan(widest, used, Fit.Full);
    }

    public override void Draw(RenderContext context, SKRect area)
    {
        var y = area.Top;
        var any = false;
        while (next < Items.Count)
        {
            var top = any ? y + Spacing : y;
            var plan = Items[next].Measure(context, area.Width, area.Bottom - top);
            if (plan.Fit == Fit.None)
                return;
            // A part-drawn item gets the rest of the area, so it decides again what fits there.
            var bottom = plan.Fit == Fit.Partial ? area.Bottom : top + plan.Height;
            Items[next].Draw(context, new SKRect(area.Left, top, area.Right, bottom));
            if (plan.Fit == Fit.Partial)
                return;
            y = top + plan.Height;
            any = true;
            next++;
        }
    }

    public override void Reset()
    {
        next = 0;
        foreach (var item in Items)
            item.Reset();
    }
}

/// <summary>Items side by side: constant ones at their width, relative ones sharing what is left
/// by weight. The row is as tall as its tallest item and is never split.</summary>
internal sealed class Row : Element
{
    public List<(bool Constant, float Size, Slot Slot)> Items { get; } = [];

    private float[] Widths(float width)
    {
        var constant = Items.Where(i => i.Constant).Sum(i => i.Size);
        var weights = Items.Where(i => !i.Constant).Sum(i => i.Size);
        var left = Math.Max(0, width - constant);
        return Items.Select(i => i.Constant ? i.Size : weights > 0 ? left * i.Size / weights : 0).ToArray();
    }

    public override Plan Measure(RenderContext context, float width, float height)
    {
        var widths = Widths(width);
        float tallest = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            var plan = Items[i].Slot.Measure(context, widths[i], height);
            if (plan.Fit != Fit.Full)
                return Plan.None;
            tallest = Math.Max(tallest, plan.Height);
        }
        return new Plan(width, tallest, Fit.Full);
    }

    public override void Draw(RenderContext context, SKRect area)
    {
        var widths = Widths(area.Width);
        var x = area.Left;
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Slot.Draw(context, new SKRect(x, area.Top, x + widths[i], area.Bottom));
            x += widths[i];
        }
    }

    public override void Reset()
    {
        foreach (var item in Items)
            item.Slot.Reset();
    }
}

/// <summary>Cells placed row-major into constant and relative columns. Rows run onto further
/// pages whole, with the header row repeated at the top of each.</summary>
internal sealed class Table : Element
{
    private int nextRow;

    public List<(bool Constant, float Size)> Columns { get; } = [];
    public List<Slot> HeaderCells { get; } = [];
    public List<Slot> Cells { get; } = [];

    private int RowCount => Columns.Count == 0 ? 0 : (Cells.Count + Columns.Count - 1) / Columns.Count;

    private float[] Widths(float width)
    {
        var constant = Columns.Where(c => c.Constant).Sum(c => c.Size);
        var weights = Columns.Where(c => !c.Constant).Sum(c => c.Size);
        var left = Math.Max(0, width - constant);
        return Columns.Select(c => c.Constant ? c.Size : weights > 0 ? left * c.Size / weights : 0).ToArray();
    }

    /// <summary>The height of the row of <paramref name="cells"/> starting at <paramref name="first"/>:
    /// its tallest cell, each measured at its column's width.</summary>
    private static float RowHeight(RenderContext context, List<Slot> cells, int first, float[] widths)
    {
        float tallest = 0;
        for (var c = 0; c < widths.Length && first + c < cells.Count; c++)
            tallest = Math.Max(tallest, cells[first + c].Measure(context, widths[c], float.PositiveInfinity).Height);
        return tallest;
    }

    /// <summary>How many of the remaining rows fit below the header, and their height with it.</summary>
    private (int Rows, float Height) Fitting(RenderContext context, float[] widths, float height)
    {
        var used = RowHeight(context, HeaderCells, 0, widths);
        if (used > height + Epsilon)
            return (-1, 0);
        var rows = 0;
        for (var r = nextRow; r < RowCount; r++, rows++)
        {
            var rowHeight = RowHeight(context, Cells, r * widths.Length, widths);
            if (used + rowHeight > height + Epsilon)
                break;
            used += rowHeight;
        }
        return (rows, used);
    }

    public override Plan Measure(RenderContext context, float width, float height)
    {
        var (rows, used) = Fitting(context, Widths(width), height);
        if (rows < 0 || (rows == 0 && nextRow < RowCount))
            return Plan.None;
        return new Plan(width, used, nextRow + rows >= RowCount ? Fit.Full : Fit.Partial);
    }

    public override void Draw(RenderContext context, SKRect area)
    {
        var widths = Widths(area.Width);
        var (rows, _) = Fitting(context, widths, area.Height);
        var y = area.Top;
        y = DrawRow(context, HeaderCells, 0, widths, area.Left, y);
        for (var r = 0; r < rows; r++, nextRow++)
            y = DrawRow(context, Cells, nextRow * widths.Length, widths, area.Left, y);
    }

    private static float DrawRow(RenderContext context, List<Slot> cells, int first, float[] widths, float x, float y)
    {
        var height = RowHeight(context, cells, first, widths);
        for (var c = 0; c < widths.Length && first + c < cells.Count; c++)
        {
            cells[first + c].Draw(context, SKRect.Create(x, y, widths[c], height));
            x += widths[c];
        }
        return y + height;
    }

    public override void Reset()
    {
        nextRow = 0;
        foreach (var cell in HeaderCells.Concat(Cells))
            cell.Reset();
    }
}
