/*
 * Orders accounts for display. Duplicate StorageIdentity entries are dropped, keeping the first.
 * The default account goes first, the rest sort by email address ignoring case, and
 * PaneOrder.Apply then applies any saved order.
 */
namespace DesktopMail.Core;

public static class AccountOrdering
{
    public static IReadOnlyList<AccountSettings> DefaultFirst(IEnumerable<AccountSettings> accounts, string? defaultIdentity) =>
        accounts.DistinctBy(a => a.StorageIdentity)
            .OrderBy(a => a.StorageIdentity == defaultIdentity ? 0 : 1)
            .ThenBy(a => a.EmailAddress, StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => a.StorageIdentity, StringComparer.Ordinal).ToArray();

    public static IReadOnlyList<AccountSettings> Arrange(IEnumerable<AccountSettings> accounts, string? defaultIdentity, IReadOnlyList<string>? saved) =>
        PaneOrder.Apply(DefaultFirst(accounts, defaultIdentity), a => a.StorageIdentity, saved).ToArray();
}
