/*
 * Runs a text reader, maps null to empty text, and turns failures other than cancellation or
 * out-of-memory into false.
 */
namespace DesktopMail.Core;

public static class PstSearchSafety
{
    public static bool TryReadText(Func<string?> read, out string text)
    {
        try { text = read() ?? ""; return true; }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { text = ""; return false; }
    }
}
