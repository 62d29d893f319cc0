namespace TeldeFen.App;

/// <summary>
/// One node of the shell menu tree. The tree mirrors repdocs/app/04-menu.md's menu
/// hierarchies and knows which rows it may enable.
/// </summary>
public sealed class ShellMenuNode
{
    public required string Name { get; init; }

    /// <summary>The node's full menu path, for example "Pay run &gt; Processing &gt; Statutory".</summary>
    public required string Path { get; init; }

    /// <summary>
    /// A node with no Kind set is a Screen.
    /// </summary>
    public ShellMenuKind Kind { get; init; } = ShellMenuKind.Screen;

    /// <summary>
    /// The window this leaf opens. Null for folders and the reserved rows.
    /// </summary>
    public Type? Screen { get; init; }

    /// <summary>
    /// The file or folder an <see cref="ShellMenuKind.OpenDoc"/> or
    /// <see cref="ShellMenuKind.OpenFolder"/> row opens.
    /// </summary>
    public string? LocalFile { get; init; }

    /// <summary>
    /// Leaves have an empty list, not null, so the recursive search needs no null check.
    /// </summary>
    public IReadOnlyList<ShellMenuNode> Children { get; init; } = Array.Empty<ShellMenuNode>();

    /// <summary>How this row behaves with, or without, a company open.</summary>
    public ShellItemState StateOf(bool companyOpen)
        => Kind switch
        {
            ShellMenuKind.Folder => ShellItemState.Enabled,
            ShellMenuKind.Exit => ShellItemState.Enabled,
            // A document or folder — no company needed to open it.
            ShellMenuKind.OpenDoc => ShellItemState.Enabled,
            ShellMenuKind.OpenFolder => ShellItemState.Enabled,
            // Leaving the company is only available while one is open.
            ShellMenuKind.Logout => companyOpen ? ShellItemState.Enabled : ShellItemState.NeedsCompany,
            ShellMenuKind.Reserved => ShellItemState.Reserved,
            // A leaf no window is registered for is still a node the menu promised;
            // it is reported as not built, not as reserved and not as absent.
            _ => Screen is null ? ShellItemState.NotBuilt : companyOpen ? ShellItemState.Enabled : ShellItemState.NeedsCompany,
        };

    /// <summary>The why-disabled text, or null when the row is enabled.</summary>
    public string? DisabledTooltip(bool companyOpen) => StateOf(companyOpen) switch
    {
        ShellItemState.NeedsCompany => "Open a company first",
        ShellItemState.NotBuilt => "Not built yet",
        ShellItemState.Reserved => "Phase 4",
        _ => null,
    };
}

/// <summary>The whole menu, searchable by path.</summary>
public sealed class ShellMenuTree
{
    /// <summary>
    /// Find searches the tree depth-first, so when two nodes share a path the earlier one is
    /// returned.
    /// </summary>
    public required IReadOnlyList<ShellMenuNode> Menus { get; init; }

    /// <summary>The node at the path, or null when the tree offers no such row.</summary>
    /// <remarks>
    /// The path is canonicalised before the lookup, so a differently written reference
    /// still finds the node.
    /// </remarks>
    public ShellMenuNode? Find(string path) => Find(Menus, ShellMenu.Canonical(path));

    /// <summary>The row's state, or NotBuilt when the tree offers no such row.</summary>
    public ShellItemState StateOf(string path, bool companyOpen)
        => Find(path)?.StateOf(companyOpen) ?? ShellItemState.NotBuilt;

    /// <summary>The row's why-disabled text; null when the row is enabled or the tree offers no such row.</summary>
    public string? DisabledTooltip(string path, bool companyOpen)
        => Find(path)?.DisabledTooltip(companyOpen);

    private static ShellMenuNode? Find(IEnumerable<ShellMenuNode> nodes, string path)
    {
        foreach (var node in nodes)
        {
            // Paths are compared without case, on top of the canonical form the public Find passes
            // in.
            if (string.Equals(node.Path, path, StringComparison.OrdinalIgnoreCase))
                return node;
            var inChildren = Find(node.Children, path);
            if (inChildren is not null)
                return inChildren;
        }
        return null;
    }
}
