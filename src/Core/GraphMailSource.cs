/*
 * Declares two positional records, with value equality, describing mail items and folders.
 */
namespace DesktopMail.Core;

public sealed record GraphMailItem(string Id, string FolderId, string Folder, uint Uid, string Key);

public sealed record GraphMailFolder(string Id, string Name, string Kind, int Total, int Unread);
