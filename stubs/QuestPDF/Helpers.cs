// Stand-in for QuestPDF written for TeldeFen (only the members the App calls).
namespace QuestPDF.Helpers;

/// <summary>A page size in points.</summary>
public sealed class PageSize
{
    internal PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public float Width { get; }
    public float Height { get; }
}

public static class PageSizes
{
    /// <summary>A4 portrait; callers multiply the width by 20 for twips and assume about 595 pt.</summary>
    public static PageSize A4 { get; } = new(595.4f, 842f);
}

public static class PageSizeExtensions
{
    /// <summary>The size with its longer side upright.</summary>
    public static PageSize Portrait(this PageSize size)
        => new(Math.Min(size.Width, size.Height), Math.Max(size.Width, size.Height));

    /// <summary>The size with its longer side across.</summary>
    public static PageSize Landscape(this PageSize size)
        => new(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
}
