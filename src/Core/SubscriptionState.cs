namespace DesktopMail.Core;

/// <summary>
/// Where a mailbox account sits in its lifecycle.
/// </summary>
public enum SubscriptionState
{
    /// <summary>
    /// Lifecycle stages of a mailbox account, from Trial through Expired.
    /// </summary>
    Trial,
    Paid,
    Grace,
    Expired,
}
