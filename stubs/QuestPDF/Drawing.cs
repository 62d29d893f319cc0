// Stand-in for QuestPDF written for TeldeFen (only the members the App calls).
namespace QuestPDF.Drawing;

/// <summary>Raised when content cannot be placed even on an empty page (a header or footer taller
/// than the page, or an unsplittable item taller than the page's body), where laying out further
/// pages would never end. An InvalidOperationException, so callers that report those as a status
/// message do so here too.</summary>
public sealed class DocumentLayoutException(string message) : InvalidOperationException(message);
