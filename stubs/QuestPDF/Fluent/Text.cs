// Stand-in for QuestPDF written for TeldeFen (only the members the App calls).
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>One run of text with its own style settings, laid over the text's default style.</summary>
public class TextSpanDescriptor
{
    internal TextSpanDescriptor(string text, SpanKind kind = SpanKind.Text)
    {
        Text = text;
        Kind = kind;
    }

    internal string Text { get; }
    internal SpanKind Kind { get; }
    internal TextStyle Style { get; set; } = TextStyle.Default;
}

/// <summary>The single span of IContainer.Text(string).</summary>
public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    internal TextBlockDescriptor(string text) : base(text) { }
}

/// <summary>A text made of spans, page numbers among them.</summary>
public sealed class TextDescriptor
{
    private readonly TextElement element;

    internal TextDescriptor(TextElement element) => this.element = element;

    public void DefaultTextStyle(TextStyle style) => element.DefaultStyle = style;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => element.DefaultStyle = handler(element.DefaultStyle);

    public TextSpanDescriptor Span(string? text) => Add(new TextSpanDescriptor(text ?? string.Empty));

    /// <summary>The number of the physical page, counted across every page definition.</summary>
    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpanDescriptor(string.Empty, SpanKind.PageNumber));

    /// <summary>The number of physical pages in the whole document.</summary>
    public TextSpanDescriptor TotalPages() => Add(new TextSpanDescriptor(string.Empty, SpanKind.TotalPages));

    private TextSpanDescriptor Add(TextSpanDescriptor span)
    {
        element.Spans.Add(span);
        return span;
    }
}

/// <summary>Span settings. Each changes the span itself and hands it back, so a call whose result
/// is dropped still takes effect.</summary>
public static class TextSpanExtensions
{
    public static T Bold<T>(this T span) where T : TextSpanDescriptor => Set(span, span.Style.With(bold: true));

    public static T FontSize<T>(this T span, float value) where T : TextSpanDescriptor => Set(span, span.Style.With(size: value));

    public static T FontColor<T>(this T span, string color) where T : TextSpanDescriptor => Set(span, span.Style.With(color: color));

    public static T FontFamily<T>(this T span, string family) where T : TextSpanDescriptor => Set(span, span.Style.With(family: family));

    /// <summary>The line box as a multiple of the font size.</summary>
    public static T LineHeight<T>(this T span, float factor) where T : TextSpanDescriptor => Set(span, span.Style.With(lineHeight: factor));

    private static T Set<T>(T span, TextStyle style) where T : TextSpanDescriptor
    {
        span.Style = style;
        return span;
    }
}

/// <summary>Settings on an immutable style: each returns a new style.</summary>
public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float value) => style.With(size: value);

    public static TextStyle FontColor(this TextStyle style, string color) => style.With(color: color);
}
