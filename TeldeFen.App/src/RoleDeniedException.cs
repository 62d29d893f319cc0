using System.Globalization;

namespace TeldeFen.App;

/// <summary>Thrown when a role may not open a menu item.</summary>
public sealed class RoleDeniedException : Exception
{
    /// <summary>
    /// Every message gets the same "role denied: " prefix, whatever the current culture.
    /// </summary>
    public RoleDeniedException(string message)
        : base(string.Format(CultureInfo.InvariantCulture, "role denied: {0}", message))
    {
    }
}
