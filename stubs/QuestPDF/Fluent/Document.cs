// Stand-in for QuestPDF written for TeldeFen (only the members the App calls).
using QuestPDF.Drawing;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

/// <summary>A document described by a callback that adds its page definitions.</summary>
public sealed class Document : IDocument
{
    private readonly Action<IDocumentContainer> handler;

    private Document(Action<IDocumentContainer> handler) => this.handler = handler;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    internal List<PageDescriptor> Pages()
    {
        var container = new DocumentContainer();
        handler(container);
        return container.Pages;
    }
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public List<PageDescriptor> Pages { get; } = [];
}

/// <summary>One page definition: its size, margin, and the header and footer repeated on every
/// physical page its content runs over.</summary>
public sealed class PageDescriptor
{
    internal PageDescriptor() { }

    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginValue { get; private set; }
    internal Slot HeaderSlot { get; } = new();
    internal Slot ContentSlot { get; } = new();
    internal Slot FooterSlot { get; } = new();

    public void Size(PageSize size) => PageSize = size;

    public void Margin(float value, Unit unit = Unit.Point) => MarginValue = value;

    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public static class DocumentExtensions
{
    /// <summary>Raster previews are drawn at twice the PDF's 72 points per inch.</summary>
    private const float ImageScale = 2;

    public static IDocumentContainer Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)container).Pages.Add(page);
        return container;
    }

    /// <summary>The PDF's bytes. Its creation and modification stamps are written as
    /// D:yyyyMMddHHmmss+00'00' (UTC), in the uncompressed Info dictionary.</summary>
    public static byte[] GeneratePdf(this IDocument document)
    {
        var pages = ((Document)document).Pages();
        using var context = new RenderContext();
        context.TotalPages = Layout(pages, context, (_, _) => null, () => { });
        var metadata = SKDocumentPdfMetadata.Default;
        metadata.Creation = metadata.Modified = DateTime.UtcNow;
        using var stream = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(stream, metadata))
        {
            Layout(pages, context, pdf.BeginPage, pdf.EndPage);
            pdf.Close();
        }
        return stream.ToArray();
    }

    /// <summary>One PNG per physical page, drawn the same way as the PDF on a white raster.</summary>
    public static IEnumerable<byte[]> GenerateImages(this IDocument document)
    {
        var pages = ((Document)document).Pages();
        using var context = new RenderContext();
        context.TotalPages = Layout(pages, context, (_, _) => null, () => { });
        var images = new List<byte[]>();
        SKSurface? surface = null;
        Layout(pages, context, (width, height) =>
        {
            surface = SKSurface.Create(new SKImageInfo(
                (int)Math.Ceiling(width * ImageScale), (int)Math.Ceiling(height * ImageScale)));
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(ImageScale);
            return surface.Canvas;
        }, () =>
        {
            using (surface)
            using (var image = surface!.Snapshot())
            using (var png = image.Encode(SKEncodedImageFormat.Png, 100))
                images.Add(png.ToArray());
        });
        return images;
    }

    /// <summary>Lays every page definition out, page after page until its content is all placed,
    /// drawing onto the canvas <paramref name="begin"/> gives (none while counting). Returns the
    /// number of physical pages.</summary>
    private static int Layout(List<PageDescriptor> pages, RenderContext context,
        Func<float, float, SKCanvas?> begin, Action end)
    {
        var number = 0;
        foreach (var page in pages)
        {
            page.ContentSlot.Reset();
            var margin = page.MarginValue;
            var width = page.PageSize.Width - 2 * margin;
            var height = page.PageSize.Height - 2 * margin;
            Plan content;
            do
            {
                context.PageNumber = ++number;
                page.HeaderSlot.Reset();
                page.FooterSlot.Reset();
                var header = page.HeaderSlot.Measure(context, width, height);
                var footer = page.FooterSlot.Measure(context, width, height - header.Height);
                if (header.Fit != Fit.Full || footer.Fit != Fit.Full)
                    throw new DocumentLayoutException($"page {number}: the header and footer do not fit the page");
                var body = height - header.Height - footer.Height;
                content = page.ContentSlot.Measure(context, width, body);
                if (content.Fit == Fit.None)
                    throw new DocumentLayoutException($"page {number}: the content does not fit even on an empty page");
                context.Canvas = begin(page.PageSize.Width, page.PageSize.Height);
                page.HeaderSlot.Draw(context, SKRect.Create(margin, margin, width, header.Height));
                page.ContentSlot.Draw(context, SKRect.Create(margin, margin + header.Height, width, body));
                page.FooterSlot.Draw(context, SKRect.Create(margin, margin + height - footer.Height, width, footer.Height));
                context.Canvas = null;
                end();
            } while (content.Fit == Fit.Partial);
        }
        return number;
    }
}
