/*
 * Keeps a list of mail formatting rules, picks the first one that applies to a mail row, and
 * stores the list as JSON. MailFormatEngine checks every rule when it is built and then only reads
 * it, so the store's Load always returns a checked engine. Match keeps its last answer for each
 * row object and reuses it while that row's compared fields stay the same.
 */
namespace DesktopMail.Core;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

/// <summary>
/// Background may be null after JSON deserialization; Load replaces a null Background with "None"
/// before the constructor checks it.
/// </summary>
public sealed record MailFormatRule(string Name = "Important mail", string Field = "Sender", string Value = "", string Color = "Blue", bool Bold = true, bool UnreadOnly = false, bool Enabled = true, string Account = "", string Folder = "", bool Italic = false, string Background = "None");

public sealed class MailFormatEngine
{
 public static readonly string[] Fields = { "Sender", "Sender domain", "Recipient", "Subject contains", "Category", "Sent only to me", "Has attachments", "Follow up", "Unread" };
 public static readonly Dictionary<string,string> Colors = new() { ["Default"]="", ["Blue"]="#0059A6", ["Red"]="#9B2020", ["Green"]="#176337", ["Purple"]="#683B91", ["Brown"]="#754600", ["Orange"]="#B34700", ["Teal"]="#006B6B", ["Magenta"]="#9B1C6E", ["Gray"]="#5F5F5F" };
 public static readonly Dictionary<string,string> Backgrounds = new() { ["None"]="", ["Yellow"]="#FFF4B8", ["Blue"]="#DCEBFB", ["Green"]="#DFF3E3", ["Red"]="#FBE0E0", ["Purple"]="#ECE3F7", ["Gray"]="#EDEDED" };
 public const int MaximumRules = 25;
 private readonly MailFormatRule[] rules;
 public IReadOnlyList<MailFormatRule> Rules => Array.AsReadOnly(rules);
 public MailFormatEngine(IEnumerable<MailFormatRule> values)
 {
  rules = values.ToArray();
  // Rules are checked in the constructor, so an engine that exists has already passed these
  // limits.
  if(rules.Length > MaximumRules) throw new InvalidDataException($"Use up to {MaximumRules} formatting rules.");
  // A Value of only separators, such as " ; , ", splits into nothing and fails the value check. A
  // rule with no colour, no bold, no italic and no highlight would change nothing, so it is
  // rejected.
  foreach(MailFormatRule r in rules) if(r is null || string.IsNullOrWhiteSpace(r.Name) || r.Name.Length>80 || !Fields.Contains(r.Field) || r.Color is null || !Colors.ContainsKey(r.Color) || r.Value is null || r.Account is null || r.Folder is null || r.Value.Length>2000 || r.Account.Length>320 || r.Folder.Length>1024 || r.Background is null || !Backgrounds.ContainsKey(r.Background)) throw new InvalidDataException("Invalid formatting rule.");
    else if(NeedsValue(r.Field)&&Values(r.Value).Length==0) throw new InvalidDataException("Enter a value for the rule.");
    else if(r.Color=="Default"&&!r.Bold&&!r.Italic&&r.Background=="None") throw new InvalidDataException("Choose a colour, bold, italic or a highlight for the rule.");
 }
 /// <summary>
 /// These four fields test flags on the row, so their rules need no Value.
 /// </summary>
 public static bool NeedsValue(string field) => field is not ("Has attachments" or "Follow up" or "Unread" or "Sent only to me");
 public static string[] Values(string value)=>value.Split(new[]{';',','},StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
 public MailFormatRule? Match(MailRow row)
 {
  if(rules.Length==0) return null;
  // ConditionalWeakTable holds the cache by row object identity, and an entry goes away once its
  // row is collected.
  Cache c=cache.GetOrCreateValue(row);
  // The stored answer is reused only while all ten compared fields equal the values saved on the
  // last call.
  if(c.Ready && c.From==row.From && c.To==row.To && c.Subject==row.Subject && c.Category==row.Category && c.Read==row.IsRead && c.Flag==row.Flagged && c.Attachment==row.HasAttachments && c.Account==row.AccountEmail && c.Folder==row.Folder && c.Role==row.RecipientRole) return c.Match;
  c.From=row.From;c.To=row.To;c.Subject=row.Subject;c.Category=row.Category;c.Read=row.IsRead;c.Flag=row.Flagged;c.Attachment=row.HasAttachments;c.Account=row.AccountEmail;c.Folder=row.Folder;c.Role=row.RecipientRole;c.Ready=true;
  // Rule order is priority: the first enabled rule that passes wins. The account test ignores
  // case, while the folder test is exact and case-sensitive.
  c.Match=rules.FirstOrDefault(r=>r.Enabled&&(!r.UnreadOnly||!row.IsRead)&&(r.Account.Length==0||string.Equals(r.Account,row.AccountEmail,StringComparison.OrdinalIgnoreCase))&&(r.Folder.Length==0||r.Folder==row.Folder)&&Matches(r,row));
  return c.Match;
  }
 private static bool ContainsAny(string list,string values)=>Values(values).Any(v=>list.Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Contains(v,StringComparer.OrdinalIgnoreCase));
 private static bool Matches(MailFormatRule r,MailRow row)=>r.Field switch{
   "Sender"=>ContainsAny(row.FromAddressGroup,r.Value), "Sender domain"=>Values(r.Value).Any(d=>ContainsAny(row.FromDomainGroup,d.TrimStart('@').TrimEnd('.'))), "Recipient"=>ContainsAny(row.ToAddressGroup,r.Value)
  ,"Subject contains"=>Values(r.Value).Any(v=>row.Subject.Contains(v,StringComparison.OrdinalIgnoreCase)), "Category"=>ContainsAny(row.Category,r.Value), "Sent only to me"=>row.RecipientRole=="To"&&row.ToAddressGroup.Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries) is{Length:1} a&&(row.AccountEmail.Length==0||string.Equals(a[0],row.AccountEmail,StringComparison.OrdinalIgnoreCase)), "Has attachments"=>row.HasAttachments, "Follow up"=>row.Flagged, "Unread"=>!row.IsRead, _=>false}; readonly ConditionalWeakTable<MailRow,Cache> cache=new();
 /// <summary>
 /// Ready stays false until the first evaluation, so a new entry is never returned before it is
 /// filled.
 /// </summary>
 private sealed class Cache{public string From="",To="",Subject="",Category="",Account="",Folder="",Role="";public bool Read,Flag,Attachment;public MailFormatRule? Match;public bool Ready;}
}
public sealed class MailFormatStore
{
 /// <summary>
 /// When no directory is given, the file lives in Paths.ConfigDirectory.
 /// </summary>
 private readonly string? directory; public MailFormatStore(string? directory=null)=>this.directory=directory; private string FilePath=>Path.Combine(directory??Paths.ConfigDirectory,"conditional-formatting.json");
 /// <summary>
 /// A missing file, or JSON that reads as null, gives an engine with no rules. A file over 256 KiB
 /// is rejected before it is read.
 /// </summary>
 public MailFormatEngine Load(){if(!File.Exists(FilePath))return new(Array.Empty<MailFormatRule>());if(new FileInfo(FilePath).Length>262144)throw new InvalidDataException("Formatting settings are too large.");return new((JsonSerializer.Deserialize<MailFormatRule[]>(File.ReadAllText(FilePath))??Array.Empty<MailFormatRule>())
  .Select(r=>r with{Background=r.Background??"None"}));}
 /// <summary>
 /// Rules are written to a temporary file and flushed to disk before it replaces the real file. The
 /// finally block deletes any temporary file left behind if writing or moving fails.
 /// </summary>
 public void Save(MailFormatEngine engine){Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);try{using(FileStream s=new(FilePath+".tmp",FileMode.Create,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(s,engine.Rules);s.Flush(true);}File.Move(FilePath+".tmp",FilePath,true);}finally{if(File.Exists(FilePath+".tmp"))File.Delete(FilePath+".tmp");}}
}
