/*
 * Builds the rows for a single day from several mail accounts plus an optional payment list, and
 * the screen only renders the result. Build fans out over the accounts in parallel and calls
 * BuildAccount for each one. BuildAccount then runs three background tasks and waits for all of
 * them. Build merges the per-account blocks and sorts each list. On a day other than today, only
 * rows due on that exact day are kept, and waiting, no-reply and notes come out empty.
 */
using System.Collections.Generic;
using System.Linq;
using DM = DesktopMail.Core;

namespace DesktopMail;

/// <summary>
/// TODAY の行データ — <see cref="Build"/> の出力で、画面はこれを描くだけ。
/// </summary>
internal sealed record TodayData(
    IReadOnlyList<DM.TodayMeeting> Meetings,
    IReadOnlyList<DM.TodayTask> Tasks,
    IReadOnlyList<DM.AccountMail> Flagged,
    IReadOnlyList<DM.AccountMail> Waiting,
    IReadOnlyList<PaymentRow>? PaymentsDue = null,
    IReadOnlyList<NoReplyItem>? NoReplyDue = null,
    IReadOnlyList<DM.TodayNote>? NotesFound = null)
{
    /// <summary>
    /// The optional constructor lists may be null, so these accessors hand out an empty list
    /// instead, and callers never need a null check.
    /// </summary>
    public IReadOnlyList<PaymentRow> Payments => PaymentsDue ?? [];
    public IReadOnlyList<NoReplyItem> NoReply => NoReplyDue ?? [];
    public IReadOnlyList<DM.TodayNote> Notes => NotesFound ?? [];

    /// <summary>対応が必要な件数（期限が今日までのもの・返信待ち・無返信）。バッジ用。</summary>
    public int AttentionCount =>
        Tasks.Count + Flagged.Count(f => f.Mail.FollowUpDue?.Date <= System.DateTime.Today)
        + Waiting.Count + Payments.Count(p => p.Due <= System.DateTime.Today) + NoReply.Count;

    /// <summary>支払い行：期限が +7 日以内（期限超過を含む）のもの。期限の早い順。</summary>
    public static IReadOnlyList<PaymentRow> DuePayments(IEnumerable<DM.Payment> payments, System.DateTime today) =>
        payments.Select(p => PaymentsView.Row(p, today))
                .Where(r => r.Due is { } due && due <= today.AddDays(7))
                .OrderBy(r => r.Due).ToArray();

    /// <summary>このデータの基準日。<see cref="IsToday"/> で日付の切り替わりを判定する。</summary>
    public System.DateTime Day { get; init; } = System.DateTime.Today;
    /// <summary>
    /// Day is set from Build's date, so this turns false once the local date passes midnight, which
    /// tells the caller the data is stale.
    /// </summary>
    public bool IsToday => Day.Date == System.DateTime.Today;

    /// <summary>
    /// 行データの組み立て。アカウントごとに並列で集め、それぞれの並び順に整えて返す。
    /// </summary>
    /// <param name="day">基準日。<c>null</c> は <paramref name="now"/> の現地日付。今日以外の日は
    /// その日が期限・フォローアップの行だけを出す。</param>
    public static TodayData Build(IEnumerable<DM.AccountMailSource> sources, System.DateTimeOffset now,
        IEnumerable<DM.Payment>? payments = null, System.DateTime? day = null)
    {
        // When a day is passed, any time of day on it is dropped; when it is null, the local date
        // of now is used.
        var date = day?.Date ?? now.LocalDateTime.Date;
        // Whether the requested day is today decides between the wide "due up to now or within 7
        // days" windows and the exact-day filters below.
        var today = date == now.LocalDateTime.Date;
        // The worker count is clamped to 2–4, so 1 CPU gives 2 and 16 CPUs give 4. AsOrdered keeps
        // the blocks in the order of the sources, so rows that tie in the later sorts stay in
        // account order.
        var blocks = sources
            .AsParallel().AsOrdered().WithDegreeOfParallelism(System.Math.Clamp(System.Environment.ProcessorCount, 2, 4))
            .Select(source => BuildAccount(source, now, date, today))
            .ToArray();
        var meetings = blocks.SelectMany(p => p.Meetings);
        var tasks = blocks.SelectMany(p => p.Tasks);
        var flagged = blocks.SelectMany(p => p.Flagged);
        var noReply = blocks.SelectMany(p => p.NoReply);
        // A null payments argument yields no payment rows.
        var allPayments = payments ?? [];
        // 今日なら期限 +7 日以内（期限超過を含む）、それ以外の日はその日が期限のもの。
        var payDue = allPayments.Select(p => PaymentsView.Row(p, date))
            .Where(r => r.Due is { } d && (today ? d <= date.AddDays(7) : d.Date == date)).OrderBy(r => r.Due).ToArray();
        // Meetings sort on !AllDay, so all-day ones (false) come first, then by start time.
        // Flagged mail without a follow-up date sorts last via MaxValue. Notes with no UpdatedAt
        // sort last via MinValue.
        return new TodayData(
            meetings.OrderBy(m => !m.AllDay).ThenBy(m => m.Start).ToArray(),
            tasks.OrderBy(t => t.Due).ToArray(),
            flagged.OrderBy(f => f.Mail.FollowUpDue ?? System.DateTime.MaxValue)
                .ThenByDescending(f => f.Date).ToArray(),
            blocks.SelectMany(p => p.Waiting).OrderByDescending(w => w.Date).ToArray(),
            payDue,
            noReply.OrderBy(n => n.Item.SentUtc).ToArray(),
            // 今日のメモ — ノートの編集日時の新しい順
            blocks.SelectMany(p => p.Notes).OrderByDescending(n => n.Item.UpdatedAt ?? System.DateTimeOffset.MinValue).ToArray())
            { Day = date };
    }

    /// <summary>
    /// Collects one account's lists, running three independent tasks concurrently and returning
    /// only after all of them have finished.
    /// </summary>
    private static (IReadOnlyList<DM.TodayMeeting> Meetings, IReadOnlyList<DM.TodayTask> Tasks,
        IReadOnlyList<DM.AccountMail> Flagged, IReadOnlyList<DM.AccountMail> Waiting,
        IReadOnlyList<NoReplyItem> NoReply, IReadOnlyList<DM.TodayNote> Notes) BuildAccount(
        DM.AccountMailSource source, System.DateTimeOffset now, System.DateTime date, bool today)
    {
        // Notes are read on the calling thread and only for today.
        IReadOnlyList<DM.TodayNote> notes = today ? DM.DailyWork.Notes(source) : [];
        var groupTask = System.Threading.Tasks.Task.Run(() =>
        {
            IReadOnlyList<DM.GroupwareRow> directory = [];
            // Listed read or parse failures leave the directory empty instead of aborting the
            // account.
            try { directory = new DM.DavService().Read(source.Storage, false); }
            catch (System.Exception outer) when (outer is System.IO.IOException or System.UnauthorizedAccessException
                or System.Text.Json.JsonException or System.IO.InvalidDataException) { }

            IReadOnlyList<DM.TodayMeeting> your = System.Array.Empty<DM.TodayMeeting>();
            // A failure here yields no meetings, but tasks are still computed.
            try { your = DM.DailyWork.Meetings(source.Account, directory, date); }
            catch (System.Exception outer) when (outer is System.IO.IOException or System.InvalidOperationException
                or System.ArgumentException or System.FormatException) { }
            // TasksDue has no try around it, so its exceptions reach WaitAll. On other days only
            // tasks due exactly on that date remain.
            var due = DM.DailyWork.TasksDue(source, date, directory)
                    .Where(t => today || t.Due.Date == date)
                    .ToArray();
            return (your, (IReadOnlyList<DM.TodayTask>)due);
        });
        var flaggedTask = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // On other days a mail with no follow-up date compares as not equal to the date
                // and is dropped.
                return DM.DailyWork.Flagged(source)
                    .Where(f => today || f.Mail.FollowUpDue?.Date == date)
                    .ToArray();
            }
            catch (Microsoft.Data.Sqlite.SqliteException)
            {
                return System.Array.Empty<DM.AccountMail>();
            }
        });
        var waitingTask = System.Threading.Tasks.Task.Run(() =>
        {
            // Waiting and no-reply lists are only produced for today.
            if (!today)
                return (Waiting: (IReadOnlyList<DM.AccountMail>)System.Array.Empty<DM.AccountMail>(),
                        NoReply: (IReadOnlyList<NoReplyItem>)System.Array.Empty<NoReplyItem>());
            IReadOnlyList<DM.GroupwareRow> directory = [];
            try { directory = new DM.DavService().Read(source.Storage, contacts: true); }
            catch (System.Exception outer) when (outer is System.IO.IOException or System.UnauthorizedAccessException
                or System.Text.Json.JsonException or System.IO.InvalidDataException) { }
            // Addresses that fail to parse become "", and the '@' check then drops them.
            var contacts = directory.Select(c =>
                    MimeKit.MailboxAddress.TryParse(c.Email, out var a) ? a.Address : "")
                .Where(a => a.Contains('@')).ToArray();
            IReadOnlyList<DM.AccountMail> waiting = System.Array.Empty<DM.AccountMail>();
            try { waiting = DM.DailyWork.WaitingForReply(source, contacts, now, new DM.ReplyDismissals(source.Storage).Load()); }
            catch (Microsoft.Data.Sqlite.SqliteException) { }
            var noReply = new List<NoReplyItem>();
            try
            {
                // CheckReplies runs against the index before Due is queried.
                var watch = new DM.ReplyWatch(source.Storage);
                watch.CheckReplies(source.Index);
                noReply.AddRange(watch.Due(now).Select(i => new NoReplyItem(source.Account, source.Storage, i)));
            }
            catch (System.Exception outer) when (outer is System.IO.IOException
                or Microsoft.Data.Sqlite.SqliteException or System.UnauthorizedAccessException) { }
            return (Waiting: waiting, NoReply: (IReadOnlyList<NoReplyItem>)noReply);
        });
        var children = new System.Threading.Tasks.Task[] { groupTask, flaggedTask, waitingTask };
        // An exception not caught inside a task surfaces here wrapped in an AggregateException.
        System.Threading.Tasks.Task.WaitAll(children);
        // Result is read only after WaitAll, so it does not block.
        var (meetings, tasks) = groupTask.Result;
        var (waiting, noReply) = waitingTask.Result;

        return (meetings, tasks, flaggedTask.Result, waiting, noReply, notes);
    }
}
