namespace TeldeFen.App;

/// <summary>
/// What a shell menu row does when clicked; the menu tree, the role pruning and the window's
/// click handler all switch on it.
/// </summary>
public enum ShellMenuKind
{
    /// <summary>Holds child rows and opens nothing itself.</summary>
    Folder,

    /// <summary>Opens the window registered at the row's path.</summary>
    Screen,

    /// <summary>Closes the open company.</summary>
    Logout,

    /// <summary>Closes the program.</summary>
    Exit,

    /// <summary>Opens a bundled document in the default application.</summary>
    OpenDoc,

    /// <summary>Opens a folder (the log folder) in the file manager.</summary>
    OpenFolder,

    /// <summary>A row kept for a later phase; shown, never enabled.</summary>
    Reserved,
}

/// <summary>Whether a menu row can be clicked now, and if not, which tooltip says why.</summary>
public enum ShellItemState
{
    /// <summary>Clickable.</summary>
    Enabled,

    /// <summary>Needs an open company first.</summary>
    NeedsCompany,

    /// <summary>No window is registered at the row's path.</summary>
    NotBuilt,

    /// <summary>Kept for a later phase.</summary>
    Reserved,
}
