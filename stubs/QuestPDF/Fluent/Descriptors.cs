// Stand-in for QuestPDF written for TeldeFen (only the members the App calls).
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class ColumnDescriptor
{
    internal ColumnDescriptor() { }

    internal Column Column { get; } = new();

    /// <summary>The gap between two items.</summary>
    public void Spacing(float value, Unit unit = Unit.Point) => Column.Spacing = value;

    public IContainer Item()
    {
        var slot = new Slot();
        Column.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal RowDescriptor() { }

    internal Row Row { get; } = new();

    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(true, size);

    /// <summary>An item sharing the width the constant items leave, in proportion to its size.</summary>
    public IContainer RelativeItem(float size = 1) => Add(false, size);

    private Slot Add(bool constant, float size)
    {
        var slot = new Slot();
        Row.Items.Add((constant, size, slot));
        return slot;
    }
}

public sealed class TableDescriptor
{
    internal TableDescriptor() { }

    internal Table Table { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        => handler(new TableColumnsDefinitionDescriptor(Table));

    /// <summary>The header row, repeated at the top of every page the table runs over.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));

    /// <summary>The next body cell, filling the rows left to right, top to bottom.</summary>
    public ITableCellContainer Cell() => TableCellDescriptor.Add(Table.Cells);
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly Table table;

    internal TableColumnsDefinitionDescriptor(Table table) => this.table = table;

    public void ConstantColumn(float width, Unit unit = Unit.Point) => table.Columns.Add((true, width));

    public void RelativeColumn(float width = 1) => table.Columns.Add((false, width));
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> cells;

    internal TableCellDescriptor(List<Slot> cells) => this.cells = cells;

    public ITableCellContainer Cell() => Add(cells);

    internal static ITableCellContainer Add(List<Slot> cells)
    {
        var slot = new Slot();
        cells.Add(slot);
        return slot;
    }
}
