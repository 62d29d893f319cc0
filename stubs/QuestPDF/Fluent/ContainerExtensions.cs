// Stand-in for QuestPDF written for TeldeFen (only the members the App calls).
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

/// <summary>What can be put into a container. A decorator (padding, size, alignment) returns the
/// container of its child; content ends the chain.</summary>
public static class ContainerExtensions
{
    /// <summary>
    /// This stub sets the slot's child over any child it already had, with no check, unlike
    /// QuestPDF, which throws a DocumentComposeException when a second child is given to a
    /// single-child container.
    /// </summary>
    private static T Put<T>(IContainer container, T element) where T : Element
    {
        ((Slot)container).Child = element;
        return element;
    }

    public static IContainer PaddingTop(this IContainer container, float value, Unit unit = Unit.Point)
        => Put(container, new Padding(value, 0));

    public static IContainer PaddingBottom(this IContainer container, float value, Unit unit = Unit.Point)
        => Put(container, new Padding(0, value));

    public static IContainer Width(this IContainer container, float value, Unit unit = Unit.Point)
        => Put(container, new FixedWidth(value));

    /// <summary>A fixed height; taller content runs over it rather than failing the layout.</summary>
    public static IContainer Height(this IContainer container, float value, Unit unit = Unit.Point)
        => Put(container, new FixedHeight(value));

    public static IContainer AlignRight(this IContainer container) => Put(container, new Align(right: true));

    public static IContainer AlignCenter(this IContainer container) => Put(container, new Align(right: false));

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Put(container, descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Put(container, descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        Put(container, descriptor.Table);
    }

    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        var block = new TextBlockDescriptor(text ?? string.Empty);
        Put(container, new TextElement()).Spans.Add(block);
        return block;
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
        => handler(new TextDescriptor(Put(container, new TextElement())));

    /// <summary>An encoded picture (PNG, JPEG...), scaled to the width with its aspect kept.</summary>
    public static void Image(this IContainer container, Stream stream)
    {
        using var data = SKData.Create(stream);
        var image = SKImage.FromEncodedData(data)
                    ?? throw new ArgumentException("the image stream holds no picture SkiaSharp can decode", nameof(stream));
        Put(container, new ImageElement(image));
    }

    public static void LineHorizontal(this IContainer container, float thickness, Unit unit = Unit.Point)
        => Put(container, new LineElement(vertical: false, thickness));

    public static void LineVertical(this IContainer container, float thickness, Unit unit = Unit.Point)
        => Put(container, new LineElement(vertical: true, thickness));
}
