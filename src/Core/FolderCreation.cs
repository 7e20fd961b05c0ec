/*
 * Normalizes a user-entered folder name and rejects blank names, control characters, names
 * containing the separator, and reserved names.
 */
namespace DesktopMail.Core;

public static class FolderCreation
{
    public static string ValidateName(string name, char separator)
    {
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("Enter a folder name.");
        // A '\0' separator skips the separator check; names are matched after trimming.
        if (name.Any(char.IsControl) || (separator != '\0' && name.Contains(separator)))
            throw new ArgumentException("Enter one folder name without control characters or the server's folder separator. Choose its parent separately.");
        if (name == "." || name == ".." || name.StartsWith("[Local]", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("This folder name is reserved. Choose another name.");
        return name;
    }
}
