// Stand-in for QuestPDF written for TeldeFen (only the members the App calls).
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Library-wide settings. The callers set a licence before the first document; the stand-in
/// keeps the value and nothing reads it.</summary>
public static class Settings
{
    public static LicenseType? License { get; set; }
}
