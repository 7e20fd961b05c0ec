/*
 * Maps free/busy status between showAs values and iCalendar strings; unrecognized values export as
 * BUSY.
 */
namespace DesktopMail.Core;
public static class ShowAsStatus
{
 public static readonly string[]Values={"Free","Tentative","Busy","OOF"};
 public static string Label(string value)=>value=="OOF"?"Out of Office":value;
 /// <summary>
 /// An unknown busy status falls back to transparency: TRANSPARENT gives Free, anything else Busy.
 /// </summary>
 public static string FromIcs(string busyStatus,string transparency)=>busyStatus.ToUpperInvariant() switch{"FREE"=>"Free","TENTATIVE"=>"Tentative","OOF"=>"OOF","BUSY"=>"Busy",_=>transparency.Equals("TRANSPARENT",StringComparison.OrdinalIgnoreCase)?"Free":"Busy"};
 public static string ToIcs(string? value)=>value switch{"Free"=>"FREE","Tentative"=>"TENTATIVE","OOF"=>"OOF",_=>"BUSY"};
}
