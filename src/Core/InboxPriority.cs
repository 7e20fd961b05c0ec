/*
 * Lets a download loop fetch new Inbox mail ahead of older downloads through CheckAsync, with one
 * instance per store root registered case-insensitively in Active. Static calls look up that
 * instance and set requested (2 manual, 1 automatic, 0 none) or pause checks. CheckCoreAsync
 * consumes the flag, runs fetch under a time budget and completes queued waiters with the result.
 */
namespace DesktopMail.Core;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

internal sealed class InboxPriority : IDisposable{
 static readonly ConcurrentDictionary<string,InboxPriority> Active=new(StringComparer.OrdinalIgnoreCase);
 internal static readonly TimeSpan YieldInterval=TimeSpan.FromSeconds(5);
 readonly string root;
 readonly Func<DateTimeOffset,CancellationToken,Task> fetch;
 readonly Action<string> report;
 readonly TimeProvider clock;
 readonly TimeSpan maximumDuration;
 readonly object stateGate=new();
 readonly List<TaskCompletionSource<bool>> waiters=new();
 DateTimeOffset since,next,lastYield=DateTimeOffset.MinValue;
 int requested;
 bool checksPaused;
 CancellationTokenSource? runningCheck;
 /// <summary>
 /// Pausing cancels a running fetch through its budget token; unpausing asks for an automatic check
 /// without overwriting a pending manual one.
 /// </summary>
 public static bool SetChecksPaused(string root,bool paused){if(!Active.TryGetValue(root,out var p))return false;lock(p.stateGate){p.checksPaused=paused;if(paused)p.runningCheck?.Cancel();else Interlocked.CompareExchange(ref p.requested,1,0);}return true;}
 public InboxPriority(string root,Func<DateTimeOffset,CancellationToken,Task> fetch,Action<string> report,TimeProvider? clock=null,TimeSpan? maximumDuration=null,bool checksPaused=false){
 this.checksPaused=checksPaused;
 this.root=root;this.fetch=fetch;this.report=report;this.clock=clock??TimeProvider.System;
 // The first fetch looks back one day, and a timed check is first due five minutes after
 // construction.
 this.maximumDuration=maximumDuration??TimeSpan.FromSeconds(45);since=this.clock.GetUtcNow().AddDays(-1);next=this.clock.GetUtcNow().AddMinutes(5);Active[root]=this;}


 public static bool Request(string root,bool manual=true){if(!Active.TryGetValue(root,out var p))return false;if(manual) Interlocked.Exchange(ref p.requested,2);else Interlocked.CompareExchange(ref p.requested,1,0);return true;}
 /// <summary>
 /// The waiter is queued before the flag is set, so a check that sees the flag also takes the
 /// waiter; Dispose completes any leftovers with false.
 /// </summary>
 public static Task<bool>? RequestCheck(string root){if(!Active.TryGetValue(root,out var p))return null;var waiter=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);lock(p.stateGate)p.waiters.Add(waiter);Interlocked.Exchange(ref p.requested,2);return waiter.Task;}
 public static bool IsRunning(string root)=>Active.ContainsKey(root);
 List<TaskCompletionSource<bool>> TakeWaiters(){lock(stateGate){var w=waiters.ToList();waiters.Clear();return w;}}
 public async Task CheckAsync(CancellationToken ct){await CheckCoreAsync(ct).ConfigureAwait(false);
  // Yields at most once per YieldInterval; the first call always yields because lastYield starts
  // at MinValue.
  var now=clock.GetUtcNow(); if(now-lastYield<YieldInterval)return;lastYield=now;
  await DownloadInteraction.YieldAsync(root,ct).ConfigureAwait(false);}
 async Task CheckCoreAsync(CancellationToken ct){
  // Paused roots run only manual requests, and pause is checked again under the lock before
  // runningCheck is published so that SetChecksPaused can cancel it. On success since becomes the
  // start time minus two seconds, so the next fetch overlaps this one.
  ct.ThrowIfCancellationRequested();int desired=Interlocked.Exchange(ref requested,0);lock(stateGate)if(checksPaused&&desired!=2)return;if(desired==0&&clock.GetUtcNow()<next)return;var started=clock.GetUtcNow();using var budget=CancellationTokenSource.CreateLinkedTokenSource(ct);budget.CancelAfter(maximumDuration);lock(stateGate){if(checksPaused&&desired!=2)return;runningCheck=budget;}var served=TakeWaiters();var ok=false;try{report("Checking new Inbox mail…");await fetch(since,budget.Token).ConfigureAwait(false);budget.Token.ThrowIfCancellationRequested();since=started.AddSeconds(-2);ok=true;report("New mail check complete; continuing older downloads.");}
  catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
  catch(OperationCanceledException) when(budget.IsCancellationRequested){lock(stateGate)report(checksPaused?"Extra new-mail/deletion check stopped; continuing download.":"New mail check time limit reached; resuming older downloads. Remaining new mail will be checked again.");}
  catch(Exception ex) when(ex is not OutOfMemoryException){report("New mail check failed; older downloads continue. "+ex.Message);}
  finally{lock(stateGate)runningCheck=null;next=clock.GetUtcNow().AddMinutes(5);foreach(var waiter in served)waiter.TrySetResult(ok);}}
 /// <summary>
 /// Removing by key and value keeps a newer instance registered for the same root.
 /// </summary>
 public void Dispose(){Active.TryRemove(new KeyValuePair<string,InboxPriority>(root,this));foreach(var waiter in TakeWaiters())waiter.TrySetResult(false);}
}
