using DesktopMail.Core;

namespace DesktopMail;

/// <summary>
/// Description : One row on a No-Reply panel — a specific sent message
///               that a rule wants to check for replies. Wraps the
///               underlying <c>ReplyWatchItem</c>, plus the account and
///               sent-folder storage the panel needs to drive refresh +
///               message loading without a lookup.
/// </summary>
internal sealed record NoReplyItem(
    AccountSettings Account,
    MessageStorage Storage,
    ReplyWatchItem Item);
