/*
 * Records for read-receipt tracking. A sent item's AllReads is never null, and a receipt counts as
 * read only when its disposition is exactly "displayed".
 */
namespace DesktopMail.Core;

public sealed record ReceiptRead(string Address, DateTimeOffset At, string Disposition, string File = "")
{ public bool Read => Disposition == "displayed"; }

public sealed record ReadReceiptItem(Guid Id, string MessageId, string Subject, string Recipients, DateTimeOffset SentUtc, ReceiptRead[]? Reads = null)
{ public ReceiptRead[] AllReads => Reads ?? []; }

public sealed record ParsedReceipt(string OriginalMessageId, string Address, string Disposition, DateTimeOffset At);
