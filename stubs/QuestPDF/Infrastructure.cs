// Stand-in for QuestPDF written for TeldeFen (only the members the App calls).
namespace QuestPDF.Infrastructure;

public enum LicenseType { Community }

/// <summary>Only points are used by the callers, so every length is taken as points.</summary>
public enum Unit { Point }

/// <summary>A slot in the layout that takes exactly one child, set through the extension methods
/// in QuestPDF.Fluent.</summary>
public interface IContainer;

/// <summary>A table cell's slot; cells are placed row-major, one column each.</summary>
public interface ITableCellContainer : IContainer;

public interface IDocument;

/// <summary>What Document.Create hands its callback: pages are added to it one definition at a
/// time.</summary>
public interface IDocumentContainer;

/// <summary>An immutable set of text settings; a setting left unset is taken from the enclosing
/// default style, and in the end from Lato 12 pt black.</summary>
public sealed class TextStyle
{
    internal float? Size { get; private init; }
    internal string? Color { get; private init; }
    internal string? Family { get; private init; }
    internal bool? Bold { get; private init; }
    internal float? LineHeight { get; private init; }

    /// <summary>The style with nothing set.</summary>
    public static TextStyle Default { get; } = new();

    internal TextStyle With(float? size = null, string? color = null, string? family = null,
        bool? bold = null, float? lineHeight = null) => new()
    {
        Size = size ?? Size,
        Color = color ?? Color,
        Family = family ?? Family,
        Bold = bold ?? Bold,
        LineHeight = lineHeight ?? LineHeight,
    };

    /// <summary>This style's settings laid over <paramref name="parent"/>'s.</summary>
    internal TextStyle Over(TextStyle parent)
        => parent.With(Size, Color, Family, Bold, LineHeight);
}
