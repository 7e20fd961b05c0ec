/*
 * Declares records describing an imported local mailbox and its folders, each naming a parent.
 */
using MimeKit;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;

namespace DesktopMail.Core;
public sealed record LocalMailFolder(string Key,string Name,string Parent);
public sealed record LocalMailInfo(string Name,string Source,string Fingerprint,LocalMailFolder[] Folders);
