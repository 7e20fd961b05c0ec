/*
 * Builds a read-only status snapshot of one account's saved mail from its storage folder and
 * SQLite index. Read takes sync completeness from two marker files, then reads folders, their
 * attributes and exclusions in one read transaction. When counting is requested it compares server
 * totals with local messages; otherwise it keeps the caller's previous counts.
 */
using DesktopMail.Core;
using System.Data;
using MailKit;
using System.Text;
namespace DesktopMail;
/// <summary>
/// Total and Remaining are -1 when they cannot be computed, and Remaining is always -1 for POP
/// accounts.
/// </summary>
internal sealed record ActivityMailCounts(long Total,long Downloaded,long Remaining,DateTime Updated);
internal sealed record ActivitySnapshot(string Identity,bool Complete,string[] Folders,string?Error=null,string[]?Excluded=null){
    public ActivityMailCounts?Counts{get;init;}
    internal static ActivitySnapshot Read(AccountSettings account)=>Read(account,true,null);
    /// <summary>
    /// Sync is complete only when the last-sync file exists and the pending marker does not.
    /// Without an index file, Counts stays null even if previous counts were passed. The single
    /// transaction keeps all later queries on one consistent view.
    /// </summary>
    internal static ActivitySnapshot Read(AccountSettings account,bool countMessages,ActivityMailCounts?previousCounts){try{var root=StorageLayout.Resolve(account);var db=Path.Combine(root,"mail-index.db");var complete=File.Exists(Path.Combine(root,"last-mail-sync.json"))&&!File.Exists(Path.Combine(root,"mail-sync-pending"));if(!File.Exists(db))return new(account.StorageIdentity,complete,[]);var builder=new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder{DataSource=db,Mode=Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,Pooling=false,DefaultTimeout=1};var connection=new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());using(connection){connection.Open();using var transaction=connection.BeginTransaction();using var cmd=connection.CreateCommand();cmd.Transaction=transaction;cmd.CommandText="SELECT name FROM folders";var folderList=new List<string>();using(var reader=cmd.ExecuteReader())while(reader.Read())folderList.Add(reader.GetString(0));
var attrs=folderList.ToDictionary(n=>n,n=>FolderSyncPolicy.SpecialAttributes(n));
cmd.CommandText="SELECT name FROM sqlite_master WHERE type='table'";var tables=new HashSet<string>();using(var reader=cmd.ExecuteReader())while(reader.Read())tables.Add(reader.GetString(0));
// A stored attribute also applies to every subfolder, matched by exact name or by that name
// followed by "/".
if(tables.Contains("ews_folder_types")){cmd.CommandText="SELECT name,attributes FROM ews_folder_types";using var reader=cmd.ExecuteReader();while(reader.Read())foreach(var name in folderList)if(name==reader.GetString(0)||name.StartsWith(reader.GetString(0)+"/",StringComparison.Ordinal))attrs[name]|=(FolderAttributes)reader.GetInt32(1);}
if(tables.Contains("native_folder_types")){cmd.CommandText="SELECT name FROM native_folder_types WHERE type='4'";using var reader=cmd.ExecuteReader();while(reader.Read())foreach(var name in folderList)if(name==reader.GetString(0)||name.StartsWith(reader.GetString(0)+"/",StringComparison.Ordinal))attrs[name]|=FolderAttributes.Inbox;}
// For POP accounts every folder except INBOX, compared case-insensitively, is excluded.
var excluded=folderList.Where(n=>!FolderSyncPolicy.IsEnabled(account,n,attrs[n])||account.IsPop&&!n.Equals("INBOX",StringComparison.OrdinalIgnoreCase)).ToArray();
var counts=previousCounts;if(countMessages){var included=folderList.Except(excluded,StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);var totals=new Dictionary<string,long>();if(tables.Contains("folder_server_counts")){cmd.CommandText="SELECT name,total FROM folder_server_counts WHERE total>=0";using var reader=cmd.ExecuteReader();while(reader.Read())totals[reader.GetString(0)]=reader.GetInt64(1);}
// For Microsoft 365 accounts, totals from this JSON replace table totals with the same folder
// name.
if(account.IsMicrosoft365&&tables.Contains("graph_state")){cmd.CommandText="SELECT value FROM graph_state WHERE key='folders'";if(cmd.ExecuteScalar() is string json)foreach(var folder in System.Text.Json.JsonSerializer.Deserialize<GraphMailFolder[]>(json)??[])totals[folder.Name]=folder.Total;}
// Messages count as downloaded only when active, their path does not end in .header-only, and
// their UID validity matches the folder's current one.
var local=new Dictionary<string,long>();cmd.CommandText="SELECT m.folder,COUNT(*) FROM messages m JOIN folders f ON f.name=m.folder AND f.uid_validity=m.uid_validity WHERE m.active=1 AND m.file_path NOT LIKE '%.header-only' GROUP BY m.folder";using(var reader=cmd.ExecuteReader())while(reader.Read())local[reader.GetString(0)]=reader.GetInt64(1);
// Remaining is clamped per folder: with A at 100 on the server and 40 local, and B at 10 and 12,
// Total is 110, Downloaded 52 and Remaining 60, not 58.
var downloaded=included.Sum(n=>local.GetValueOrDefault(n));var total=folderList.Count>0&&included.All(totals.ContainsKey)?included.Sum(n=>totals[n]):-1;var pending=folderList.Count>0&&included.All(totals.ContainsKey)&&!account.IsPop?included.Sum(n=>Math.Max(0,totals[n]-local.GetValueOrDefault(n))):-1;counts=new(total,downloaded,pending,DateTime.Now);}
// Visible folders exclude internal and RSS folders, which Excluded may still list. Any failure
// gives an incomplete snapshot with an error and no counts.
return new(account.StorageIdentity,complete,folderList.Where(n=>!FolderSyncPolicy.IsInternalMailFolder(n)&&!FolderSyncPolicy.IsRssFolder(n)).ToArray(),Excluded:excluded){Counts=counts};}}catch(Exception ex){return new(account.StorageIdentity,false,[],"Saved status unavailable: "+ex.Message);}}}
