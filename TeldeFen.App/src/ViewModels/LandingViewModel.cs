using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>Paged You-Know tip in the landing body (pre-RC-UX-2 shell R13).</summary>
public sealed record LandingTip(int Index, string ImageUri, string Text)
{
    /// <summary>First short line, read as the tip's title.</summary>
    public string? Title => Lines.FirstOrDefault(IsTitle);

    /// <summary>Everything after the title — the tip's body copy.</summary>
    public string Body
    {
        // Walks the same filtered lines as Title, dropping headings and contact lines. Only the
        // first line equal to the title is removed; a later repeat stays in the body.
        get
        {
            var title = Title;
            var titleSkipped = false;
            var body = new List<string>();
            foreach (var line in Lines)
            {
                if (IsHeading(line) || IsContact(line)) continue;
                if (!titleSkipped && title is not null && string.Equals(line, title, StringComparison.Ordinal))
                {
                    titleSkipped = true;
                    continue;
                }

                body.Add(line);
            }

            return string.Join("\n", body);
        }
    }

    /// <summary>
    /// Lines are trimmed and blank ones dropped, so indentation and empty lines never become the
    /// title or the body.
    /// </summary>
    private IReadOnlyList<string> Lines =>
        Text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Spaces are removed before matching, so "You Know?" and "YouKnow" both count. The
    /// 24-character limit is measured on the line as written, so longer lines that mention it stay
    /// in the text.
    /// </summary>
    private static bool IsHeading(string line) =>
        line.Replace(" ", "").Contains("youknow", StringComparison.OrdinalIgnoreCase) && line.Length <= 24;

    private static bool IsContact(string line) => line.StartsWith("Contact us", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The title is the first line of 60 characters or fewer that is neither a heading nor a
    /// contact line. If there is none, Title is null and the body keeps every remaining line.
    /// </summary>
    private static bool IsTitle(string line) => !IsHeading(line) && !IsContact(line) && line.Length <= 60;
}

/// <summary>One code in a lookup list (reference §4.4).</summary>
public sealed record LookupCodeRow(long Id, string Code, string? Description)
{
    public override string ToString() => Code;
}
