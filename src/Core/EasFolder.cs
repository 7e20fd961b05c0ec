namespace DesktopMail.Core;

/// <summary>An Exchange ActiveSync folder: its server id, display name and ActiveSync folder type.</summary>
public sealed record EasFolder(string Id, string Name, string Type);
