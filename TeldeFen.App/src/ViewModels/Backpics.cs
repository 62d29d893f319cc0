using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// The landing window's candidate backgrounds, read from this assembly's embedded resources.
///
/// A resource named Backpic.NNN or Backpic.DF.NNN is one picture. Its caption is the
/// photoshop:LayerText of the XMP packet inside the image; a picture without one gets
/// <see cref="FallbackText"/>. Backpic.DF pictures are addressed in the datafiles/ folder.
/// </summary>
public static class Backpics
{
    /// <summary>Caption of a picture whose XMP packet holds no layer text.</summary>
    public const string FallbackText = "Did you know...?";

    private const string ManifestPrefix = "Backpic.";
    private const string DataFilesInfix = "DF";
    private const string ImageFolder = "avares://TeldeFen/Assets/backpic/";
    private const string DataFilesFolder = "datafiles/";

    private static readonly byte[] PacketStart = Encoding.ASCII.GetBytes("<x:xmpmeta");
    private static readonly byte[] PacketEnd = Encoding.ASCII.GetBytes("</x:xmpmeta>");
    private static readonly XNamespace Photoshop = "http://ns.adobe.com/photoshop/1.0/";

    /// <summary>
    /// Built once at type load; a resource-read failure surfaces as a TypeInitializationException
    /// on first use.
    /// </summary>
    private static readonly IReadOnlyList<LandingTip> s_all = Load();

    /// <summary>Every picture, in ordinal order of its resource name.</summary>
    public static IReadOnlyList<LandingTip> All => s_all;

    /// <summary>A picture chosen at random.</summary>
    public static LandingTip Pick(Random random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // Throws when no picture is embedded, since Next(0) returns 0 and All is then empty.
        return All[random.Next(All.Count)];
    }

    /// <summary>
    /// A random picture other than <paramref name="current"/>; the current one if there is no other.
    /// </summary>
    public static LandingTip Next(Random random, LandingTip current)
    {
        ArgumentNullException.ThrowIfNull(random);
        ArgumentNullException.ThrowIfNull(current);
        if (All.Count < 2)
        {
            return current;
        }

        // Adds an offset of 1 to Count-1 and wraps, so current is never returned. Example: Count
        // 5, Index 3, Next gives 2: (3+1+2)%5 = 1.
        return All[(current.Index + 1 + random.Next(All.Count - 1)) % All.Count];
    }

    private static IReadOnlyList<LandingTip> Load()
    {
        var assembly = typeof(Backpics).Assembly;
        var names = assembly.GetManifestResourceNames()
            .Where(IsTipResource)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

        var tips = new List<LandingTip>(names.Count);
        foreach (var name in names)
        {
            using var stream = assembly.GetManifestResourceStream(name);
            tips.Add(new LandingTip(
                tips.Count,
                ImageFolder + ImagePath(name),
                stream is null ? FallbackText : LayerText(stream)));
        }

        return tips;
    }

    /// <summary>Backpic.NNN or Backpic.DF.NNN, with three digits.</summary>
    private static bool IsTipResource(string name)
    {
        if (!name.StartsWith(ManifestPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var rest = name[ManifestPrefix.Length..];
        var number = rest.StartsWith("DF.", StringComparison.Ordinal)
            ? rest[(DataFilesInfix.Length + 1)..]
            : rest;
        return number.Length == 3 && number.All(char.IsAsciiDigit);
    }

    /// <summary>Backpic.DF.NNN lies in datafiles/ as Backpic.NNN; other pictures keep their resource name.</summary>
    private static string ImagePath(string manifestName)
    {
        var rest = manifestName[ManifestPrefix.Length..];
        if (!rest.StartsWith("DF.", StringComparison.Ordinal))
        {
            return manifestName;
        }

        // Example: Backpic.DF.012 maps to datafiles/Backpic.012.
        return DataFilesFolder + ManifestPrefix + rest[(DataFilesInfix.Length + 1)..];
    }

    /// <summary>
    /// The picture's caption: every non-empty photoshop:LayerText attribute of its XMP packet,
    /// joined by line breaks. Without a readable packet the caption is <see cref="FallbackText"/>.
    /// </summary>
    private static string LayerText(Stream stream)
    {
        using var png = new MemoryStream();
        stream.CopyTo(png);
        var bytes = png.ToArray();

        var start = IndexOf(bytes, PacketStart, 0);
        // The end tag is searched only from the start tag on, so a stray earlier end tag is
        // ignored.
        var end = start < 0 ? -1 : IndexOf(bytes, PacketEnd, start);
        if (start < 0 || end < 0)
        {
            return FallbackText;
        }

        try
        {
            // The slice runs through the end tag inclusive; bytes are read as UTF-8 as the packet
            // is expected to be.
            var document = XDocument.Parse(Encoding.UTF8.GetString(bytes, start, end + PacketEnd.Length - start));
            // Only attributes are read; LayerText written as a child element is not picked up.
            var paragraphs = (document.Root?.DescendantsAndSelf() ?? Enumerable.Empty<XElement>())
                .Attributes()
                .Where(a => a.Name == Photoshop + "LayerText")
                .Select(a => a.Value.Trim())
                .Where(t => t.Length > 0);
            var text = string.Join("\n", paragraphs);
            return text.Length > 0 ? text : FallbackText;
        }
        catch (XmlException)
        {
            return FallbackText;
        }
    }

    private static int IndexOf(byte[] bytes, byte[] pattern, int from)
    {
        // Naive byte scan, O(n·m); returns -1 when the pattern does not fit after from.
        for (var i = from; i + pattern.Length <= bytes.Length; i++)
        {
            var match = true;
            for (var j = 0; j < pattern.Length; j++)
            {
                if (bytes[i + j] != pattern[j])
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                return i;
            }
        }

        return -1;
    }
}
