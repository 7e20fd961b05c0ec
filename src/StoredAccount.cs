using DesktopMail.Core;

namespace DesktopMail;

/// <summary>What the New folder dialog knows of an account: its folder tree and its label.</summary>
public sealed record StoredAccount(IReadOnlyList<FolderRow> FolderTree, string Label);
