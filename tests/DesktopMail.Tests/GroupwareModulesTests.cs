using DesktopMail.Core;
using Xunit;

namespace DesktopMail.Tests;

public class GroupwareModulesTests
{
    static MessageStorage Storage() => new(Directory.CreateTempSubdirectory("dm-gwm-").FullName);

    [Fact]
    public void AnImportedIcsEventIsSavedLocallyAndListedWithItsUid()
    {
        var storage = Storage();
        const string ics = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//x//y//EN\r\nBEGIN:VEVENT\r\nUID:dentist-1@example.org\r\nDTSTAMP:20260101T080000Z\r\n" +
            "DTSTART:20270310T090000Z\r\nDTEND:20270310T100000Z\r\nSUMMARY:Dentist\r\nLOCATION:Main street\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var edit = GroupwareEditor.Read(ics, false);
        var file = LocalCalendar.Save(storage, GroupwareEditor.Write(ics, false, edit with { Notes = "Bring the card" }));

        var row = Assert.Single(new DavService().Read(storage, false));
        Assert.Equal(("Dentist", "Main street"), (row.Title, row.Location));
        Assert.Contains("UID:dentist-1@example.org", File.ReadAllText(file));
    }

    [Fact]
    public void ALocalContactIsListedInPeopleWithItsAddressAndPhone()
    {
        var storage = Storage();
        var card = GroupwareEditor.Write(null, true, new GroupwareEdit("Ann Lee", "ann@example.org", "+44 1234", "Acme", "", DateTime.Today, DateTime.Today, false));
        LocalContacts.Save(storage, card);

        var row = Assert.Single(new DavService().Read(storage, true));
        Assert.Equal(("Ann Lee", "ann@example.org", "+44 1234", "AL"), (row.Title, row.Email, row.Phone, row.Initials));
    }
}
