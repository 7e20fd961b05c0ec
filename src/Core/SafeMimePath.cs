namespace DesktopMail.Core;

/// <summary>Resolves a file a message refers to against the message's own resource folder.</summary>
public static class SafeMimePath
{
    /// <summary>The full path, or null when the reference is absolute or leads out of the folder.</summary>
    public static string? Combine(string mimeBase, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) return null;
        var root = Path.GetFullPath(mimeBase).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, relative));
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
    }
}
