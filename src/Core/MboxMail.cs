/*
 * Derives a resume status for a local PST import from the end of its saved report text and whether
 * the source file exists.
 */
namespace DesktopMail.Core;

using System.Text;

public sealed record LocalImportResumeStatus(string State,string Detail,int Errors,bool NeedsAttention);

public static class LocalImportRecovery{
 /// <summary>Reports the import state implied by the current saved source and archive files.</summary>
 public static LocalImportResumeStatus Read(LocalMailArchive archive){
  // Only the last 64 KiB is read, opened with ReadWrite sharing so a report still being written
  // can be read; an unreadable report yields a status that needs attention.
  string tail="";try{if(File.Exists(archive.ReportPath)){using var stream=new FileStream(archive.ReportPath,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);stream.Seek(Math.Max(0L,stream.Length-65536L),SeekOrigin.Begin);using var reader=new StreamReader(stream,Encoding.UTF8);tail=reader.ReadToEnd();}}
  catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){return new("Status unavailable","Saved mail is retained. Review the report or retry when it is accessible. "+ex.Message,-1,true);}
  var lastStart=tail.LastIndexOf("Import/resume started.",StringComparison.Ordinal);
  var lastFinish=tail.LastIndexOf("Finished:",StringComparison.Ordinal);var lastStop=tail.LastIndexOf("Operation stopped:",StringComparison.Ordinal);
  var match=lastFinish>=0?System.Text.RegularExpressions.Regex.Match(tail[lastFinish..],@"^Finished: (\d+) imported, (\d+) already saved, (\d+) errors\."):System.Text.RegularExpressions.Match.Empty;
  // A finish line counts only when it is the latest marker, after the last start and stop; for
  // example "Finished: 5 imported, 2 already saved, 0 errors." gives Finished with 0 errors.
  if(match.Success&&lastFinish>lastStart&&lastFinish>lastStop){if(!int.TryParse(match.Groups[3].Value,out var errors))return new("Status unavailable","Invalid error count in saved report. Review report; saved mail is retained.",-1,true);
   return new(errors==0?"Finished":"Finished with errors",$"Last import: {match.Groups[1].Value} imported, {match.Groups[2].Value} already saved. "+(errors==0?"Saved mail is available locally.":"Use Resume / retry to retry failed items."),errors,errors!=0);}
  var baseline="Previous import did not finish. Select Resume / retry to continue; saved messages are verified and reused.";
  // A missing source is reported before the empty-report and stop cases.
  if(!File.Exists(archive.Info.Source))return new("Source PST unavailable","Reconnect the drive or restore the original PST at: "+archive.Info.Source+". Saved mail remains available.",-1,true);
  if(tail.Length==0)return new("Ready to resume","No completed import recorded. Select Resume / retry to import from the original PST.",-1,true);
  // A stop newer than any start or finish shows the first line of that stop entry.
  if(lastStop>Math.Max(lastStart,lastFinish))return new("Stopped — retry available",tail[lastStop..].Split('\n')[0].Trim()+" Select Resume / retry after resolving the error.",-1,true);
  return new("Paused / interrupted",baseline,-1,true);
 }
}
