/*
 * Immutable records describe one imported local message with its SHA-256 hash, a progress update
 * with text and counts, and the final imported, existing and error totals.
 */
namespace DesktopMail.Core;

public sealed record LocalMailReceipt(
    string Folder,
    uint Uid,
    bool IsRead,
    string DateUtc,
    string From,
    string To,
    string Sha256);

public sealed record LocalMailProgress(
    string Text,
    int Imported,
    int Existing,
    int Errors);

public sealed record LocalMailResult(
    int Imported,
    int Existing,
    int Errors);
