using MailKit;

namespace DesktopMail.Core;

/// <summary>EWS mail folder with its display path, distinguished kind and counts.</summary>
public sealed record EwsFolder(string Id, string Name, string Kind, int Total, int Unread)
{ public FolderAttributes Attributes => Kind switch { "inbox" => FolderAttributes.Inbox, "sentitems" => FolderAttributes.Sent, "deleteditems" => FolderAttributes.Trash, "junkemail" => FolderAttributes.Junk, "drafts" => FolderAttributes.Drafts, _ => FolderAttributes.None }; }
