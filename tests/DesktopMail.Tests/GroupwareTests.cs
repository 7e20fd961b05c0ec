using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DesktopMail.Core;
using Xunit;

namespace DesktopMail.Tests;

/// <summary>The CalDAV server of the tests: the radicale that .ci/run started, or else one of its own on loopback.</summary>
public sealed class CalDavServer : IDisposable
{
    readonly Process? own;
    readonly string? folder;
    public Uri Url { get; }

    public CalDavServer()
    {
        if (Environment.GetEnvironmentVariable("DESKTOPMAIL_CALDAV_URL") is { Length: > 0 } url) { Url = new Uri(url); return; }
        folder = Directory.CreateTempSubdirectory("dm-caldav-").FullName;
        Process.Start("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout {folder}/key.pem -out {folder}/cert.pem")!.WaitForExit();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        own = Process.Start("radicale", $"--config \"\" -H 127.0.0.1:{port} -s -c {folder}/cert.pem -k {folder}/key.pem --auth-type none --rights-type authenticated --storage-filesystem-folder {folder}/data");
        Url = new Uri($"https://127.0.0.1:{port}/");
    }

    /// <summary>Trusts the server's throw-away certificate.</summary>
    public HttpMessageHandler Handler() => new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };

    /// <summary>A new user's home holding one empty calendar, "cal".</summary>
    public async Task<Uri> NewCalendarAsync()
    {
        var home = new Uri(Url, "u" + Guid.NewGuid().ToString("N") + "/");
        using var client = new HttpClient(Handler());
        // The server may still be starting.
        for (int attempt = 0; ; attempt++)
        {
            try { (await client.SendAsync(new HttpRequestMessage(new HttpMethod("MKCOL"), home))).EnsureSuccessStatusCode(); break; }
            catch (HttpRequestException e) when (e.StatusCode is null && attempt < 50) { await Task.Delay(200); }
        }
        (await client.SendAsync(new HttpRequestMessage(new HttpMethod("MKCALENDAR"), new Uri(home, "cal/")))).EnsureSuccessStatusCode();
        return home;
    }

    public void Dispose()
    {
        own?.Kill();
        own?.WaitForExit();
        if (folder is not null) Directory.Delete(folder, true);
    }
}

public class GroupwareTests(CalDavServer server) : IClassFixture<CalDavServer>
{
    static MessageStorage NewStorage() => new(Directory.CreateTempSubdirectory("dm-gw-").FullName);
    static readonly DateTime Start = DateTime.Today.AddDays(1).AddHours(10);
    static string Utc(DateTime t) => t.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'");

    [Fact]
    public async Task CalendarEventsTravelBothWaysAndTheServerReminderFallsDue()
    {
        var home = await server.NewCalendarAsync();
        var account = new AccountSettings { EmailAddress = "me@example.org", CalendarUrl = home.AbsoluteUri };
        var service = new DavService();
        using (var client = new HttpClient(server.Handler()))
        {
            var ics = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VEVENT\r\nUID:there-1\r\nDTSTAMP:" + Utc(DateTime.Now) +
                "\r\nDTSTART:" + Utc(Start) + "\r\nDTEND:" + Utc(Start.AddHours(1)) + "\r\nSUMMARY:Made there\r\n" +
                "BEGIN:VALARM\r\nACTION:DISPLAY\r\nDESCRIPTION:Reminder\r\nTRIGGER:-PT15M\r\nEND:VALARM\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
            (await client.PutAsync(new Uri(home, "cal/there.ics"), new StringContent(ics, null, "text/calendar"))).EnsureSuccessStatusCode();
        }

        var here = NewStorage();
        await service.SyncAsync(account, here, false, null, default, server.Handler());
        var there = Assert.Single(service.Read(here, false));
        Assert.Equal("Made there", there.Title);
        Assert.Contains(CalendarReminderData.Due(here, Start.AddMinutes(-10)), r => r.File == there.File);
        Assert.Empty(CalendarReminderData.Due(here, Start.AddMinutes(-20)));

        var payload = GroupwareEditor.Write(null, false, new GroupwareEdit("Made here", "", "", "Room 2", "", Start.AddHours(2), Start.AddHours(3), false));
        await service.SaveAsync(account, here, false, null, service.Collections(here, false).Single(), payload, default, handler: server.Handler());
        var elsewhere = NewStorage();
        await service.SyncAsync(account, elsewhere, false, null, default, server.Handler());
        Assert.Equal(["Made here", "Made there"], service.Read(elsewhere, false).Select(r => r.Title).Order());
    }

    [Fact]
    public void LocalEventKeepsItsRecurrenceAndReminder()
    {
        var storage = NewStorage();
        var edit = new GroupwareEdit("Stand-up", "", "", "", "", Start, Start.AddMinutes(15), false, ReminderMinutes: 10, UpdateReminder: true);
        var rule = CalendarRecurrenceRule.Default(Start) with { Kind = RecurrenceKind.Weekdays, End = RecurrenceEnd.Count, Count = 5 };
        var file = LocalCalendar.Save(storage, CalendarRecurrenceText.SetRule(GroupwareEditor.Write(null, false, edit), rule.ToRRule(false), Start, Start.AddMinutes(15), false));

        Assert.Contains("recurring series", Assert.Single(LocalCalendar.Read(storage)).When);
        var text = File.ReadAllText(file);
        Assert.Equal(Start, GroupwareEditor.Read(text, false).Start);
        Assert.Contains("TRIGGER:-PT10M", text);
        Assert.Contains(CalendarReminderData.Due(storage, Start.AddMinutes(-5)), r => r.File == file);
        var rrule = GroupwareEditor.Lines(text).Single(l => l.StartsWith("RRULE:"));
        Assert.Equal(rule.ToRRule(false), CalendarRecurrenceRule.FromRRule(rrule, Start)!.ToRRule(false));
        Assert.Equal(5, CalendarDisplay.Expand([file], Start.Date, Start.Date.AddDays(14)).Entries.Count);

        var single = CalendarRecurrenceText.SetRule(text, null, null, null, false);
        Assert.False(CalendarSeries.IsSeries(single));
        Assert.Equal(Start, GroupwareEditor.Read(single, false).Start);
    }

    [Fact]
    public void TasksAndNotesAreStoredAndListed()
    {
        var store = new OrganizerStore(NewStorage());
        store.Save(new OrganizerItem(Guid.NewGuid(), "Task", "Send invoice", "", DateTime.Today, null, "High", false, 0));
        store.Save(new OrganizerItem(Guid.NewGuid(), "Note", "Door code", "4711", null, null, "Normal", false, 0));

        var listed = store.List();
        Assert.Equal(["Door code", "Send invoice"], listed.Select(i => i.Title).Order());
        Assert.Equal("Today", TaskSchedule.Group(listed.Single(i => i.Kind == "Task"), DateTime.Today));
    }
}
