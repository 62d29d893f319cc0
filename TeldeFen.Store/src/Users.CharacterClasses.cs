namespace TeldeFen.Store;

public static partial class Users
{
    /// <summary>How many kinds of character a password holds: lower case, upper case, digit, other (0 to 4).</summary>
    public static int CountCharacterClasses(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        return (password.Any(char.IsLower) ? 1 : 0)
            + (password.Any(char.IsUpper) ? 1 : 0)
            + (password.Any(char.IsDigit) ? 1 : 0)
            + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
    }
}
